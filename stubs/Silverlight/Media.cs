// Stand-in of the Silverlight runtime: brushes, images, shapes, runs and storyboards
// (System.Windows.Media, .Animation, .Imaging, .Effects, System.Windows.Shapes, .Documents, .Ink).
// Storyboards do not run over time: beginning one applies each animation's final value to its target (above local
// values, as animations are), Stop removes it again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public override string ToString() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);

        /// <summary>"#AARRGGBB", "#RRGGBB" or a name of <see cref="Colors"/>.</summary>
        internal static Color Parse(string s)
        {
            if (!s.StartsWith("#"))
                return (Color)(typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null)
                    ?? throw new FormatException("Unknown colour: " + s));
            string h = s.Substring(1);
            if (h.Length == 6) h = "FF" + h;
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }

    /// <summary>
    /// Only four colours are defined in this stub, so Color.Parse accepts only these four names (in
    /// any case) and throws FormatException for any other name; Silverlight's Colors class has more
    /// named colours, such as Blue, Green and Yellow.
    /// </summary>
    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color Red => Color.FromArgb(255, 255, 0, 0);
    }

    public abstract class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public override string ToString() => Color.ToString();
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; }
    }

    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Effects
{
    public abstract class Effect : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>An image by address (UriSource) or by stream (SetSource keeps its bytes); nothing is decoded.</summary>
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        internal byte[] Bytes;

        public void SetSource(Stream streamSource)
        {
            Bytes = Application.ReadAll(streamSource);
        }
    }
}

namespace System.Windows.Media.Animation
{
    public struct KeyTime
    {
        public static KeyTime FromTimeSpan(TimeSpan timeSpan) => new KeyTime { TimeSpan = timeSpan };
        public TimeSpan TimeSpan { get; private set; }
    }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public bool AutoReverse { get; set; }
        /// <summary>The value the animation ends on (UnsetValue when none).</summary>
        internal virtual object FinalValue => DependencyProperty.UnsetValue;
    }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);

        readonly List<KeyValuePair<DependencyObject, DependencyProperty>> _applied = new List<KeyValuePair<DependencyObject, DependencyProperty>>();

        public PresentationFrameworkCollection<Timeline> Children { get; } = new PresentationFrameworkCollection<Timeline>();

        public static string GetTargetName(Timeline element) => (string)element.GetValue(TargetNameProperty);
        public static void SetTargetName(Timeline element, string name) => element.SetValue(TargetNameProperty, name);
        public static PropertyPath GetTargetProperty(Timeline element) => (PropertyPath)element.GetValue(TargetPropertyProperty);
        public static void SetTargetProperty(Timeline element, PropertyPath path) => element.SetValue(TargetPropertyProperty, path);

        /// <summary>Applies each child's final value to the element its TargetName names in <paramref name="scope"/>'s namescope.</summary>
        internal void BeginIn(FrameworkElement scope)
        {
            Stop();
            foreach (Timeline t in Children)
            {
                object v = t.FinalValue;
                // When TargetName finds no element, this stub skips the child without a word;
                // Silverlight's Storyboard.Begin throws InvalidOperationException instead.
                var target = scope.FindName(GetTargetName(t)) as DependencyObject;
                string path = GetTargetProperty(t).Path.Trim('(', ')');
                // Only the last segment of the path is looked up, on the target itself.
                // "(UIElement.Opacity)" gives Opacity, but a nested path such as
                // "(Shape.Fill).(SolidColorBrush.Color)" looks for Color on the shape and is
                // skipped. Silverlight follows the whole chain.
                DependencyProperty dp = target == null ? null : DependencyProperty.FromName(target.GetType(), path.Substring(path.LastIndexOf('.') + 1));
                if (dp == null || v == DependencyProperty.UnsetValue) continue;
                target.SetAnimated(dp, ValueCoercion.ConvertTo(v, dp.PropertyType), false);
                _applied.Add(new KeyValuePair<DependencyObject, DependencyProperty>(target, dp));
            }
        }

        public void Stop()
        {
            foreach (var kv in _applied) kv.Key.SetAnimated(kv.Value, null, true);
            _applied.Clear();
        }
    }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public object Value { get; set; }
    }

    public sealed class DiscreteObjectKeyFrame : ObjectKeyFrame { }

    [ContentProperty("KeyFrames")]
    public sealed class ObjectAnimationUsingKeyFrames : Timeline
    {
        public PresentationFrameworkCollection<ObjectKeyFrame> KeyFrames { get; } = new PresentationFrameworkCollection<ObjectKeyFrame>();
        internal override object FinalValue => KeyFrames.Count == 0 ? DependencyProperty.UnsetValue : KeyFrames.OrderBy(k => k.KeyTime.TimeSpan).Last().Value;
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        /// <summary>
        /// With AutoReverse the animation ends on From, as a reversing Silverlight animation ends
        /// back at its start. A null From here gives UnsetValue, so the child is skipped, whereas
        /// Silverlight would fall back to the property's base value.
        /// </summary>
        internal override object FinalValue => (AutoReverse ? From : To) ?? DependencyProperty.UnsetValue;
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public static readonly DependencyProperty FillProperty = DependencyProperty.Reg("Fill", typeof(Brush), typeof(Shape));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Reg("Stroke", typeof(Brush), typeof(Shape));
        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    }

    public sealed class Ellipse : Shape { }
    public sealed class Rectangle : Shape { }
    public sealed class Path : Shape { }
}

namespace System.Windows.Documents
{
    [ContentProperty("Text")]
    public sealed class Run : DependencyObject
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(Run), "");
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value ?? ""); }
    }
}

namespace System.Windows.Ink
{
    public sealed class Stroke : DependencyObject { }
}
