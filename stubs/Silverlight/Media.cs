// Stand-in of the Silverlight runtime: brushes, images, shapes, runs and storyboards
// (System.Windows.Media, .Animation, .Imaging, .Effects, System.Windows.Shapes, .Documents, .Ink).
// Storyboards do not run over time: Begin applies each animation's final value to its target (above local
// values, as animations are), Stop removes it again; Completed is raised from the UI queue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    public sealed class Colors
    {
        Colors() { }
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color Red => Color.FromArgb(255, 255, 0, 0);
        public static Color Green => Color.FromArgb(255, 0, 128, 0);
        public static Color Blue => Color.FromArgb(255, 0, 0, 255);
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);
        public static Color LightGray => Color.FromArgb(255, 211, 211, 211);
        public static Color DarkGray => Color.FromArgb(255, 169, 169, 169);
        public static Color Yellow => Color.FromArgb(255, 255, 255, 0);
        public static Color Orange => Color.FromArgb(255, 255, 165, 0);
    }

    public abstract class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1.0;
    }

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
        public override string ToString() => Source;
    }

    public abstract class ImageSource : DependencyObject { internal ImageSource() { } }
    public abstract class Transform : DependencyObject { }
    public abstract class Geometry : DependencyObject { }
}

namespace System.Windows.Media.Effects
{
    public abstract class Effect : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        /// <summary>Keeps the bytes of the image stream.</summary>
        public void SetSource(Stream streamSource)
        {
            var ms = new MemoryStream();
            if (streamSource.CanSeek) streamSource.Position = 0;
            streamSource.CopyTo(ms);
            Bytes = ms.ToArray();
        }
        internal byte[] Bytes { get; private set; }
    }

    /// <summary>An image by address (UriSource) or by stream (SetSource); nothing is decoded.</summary>
    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        public override string ToString() => UriSource?.OriginalString ?? "(stream)";
    }
}

namespace System.Windows.Media.Animation
{
    public struct KeyTime
    {
        public static KeyTime FromTimeSpan(TimeSpan timeSpan) => new KeyTime { TimeSpan = timeSpan };
        public TimeSpan TimeSpan { get; private set; }
        public static implicit operator KeyTime(TimeSpan timeSpan) => FromTimeSpan(timeSpan);
    }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; }
        public bool AutoReverse { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() => Completed?.Invoke(this, EventArgs.Empty);
        /// <summary>The value the animation ends on (UnsetValue when none).</summary>
        internal virtual object FinalValue => DependencyProperty.UnsetValue;
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline> { }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);
        static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);

        readonly List<KeyValuePair<DependencyObject, DependencyProperty>> _applied = new List<KeyValuePair<DependencyObject, DependencyProperty>>();
        internal ResourceDictionary Resources;
        bool _active;

        public TimelineCollection Children { get; } = new TimelineCollection();

        public static string GetTargetName(Timeline element) => (string)element.GetValue(TargetNameProperty);
        public static void SetTargetName(Timeline element, string name) => element.SetValue(TargetNameProperty, name);
        public static PropertyPath GetTargetProperty(Timeline element) => (PropertyPath)element.GetValue(TargetPropertyProperty);
        public static void SetTargetProperty(Timeline element, PropertyPath path) => element.SetValue(TargetPropertyProperty, path);
        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.SetValue(TargetProperty, target);

        public void Begin() => BeginIn(Resources?.Owner);

        /// <summary>Applies each child's final value; TargetName is looked up from <paramref name="scope"/>
        /// (the element holding the visual states, or the one owning the resources holding this storyboard).</summary>
        internal void BeginIn(FrameworkElement scope)
        {
            Stop();
            foreach (Timeline t in Children)
            {
                object v = t.FinalValue;
                var target = (DependencyObject)t.GetValue(TargetProperty) ?? (DependencyObject)GetValue(TargetProperty)
                    ?? scope?.FindName(GetTargetName(t) ?? GetTargetName(this) ?? "") as DependencyObject;
                string path = (GetTargetProperty(t) ?? GetTargetProperty(this))?.Path?.Trim();
                if (v == DependencyProperty.UnsetValue || target == null || string.IsNullOrEmpty(path) || path.Contains(").(")) continue;
                path = path.Trim('(', ')');
                DependencyProperty dp = DependencyProperty.FromName(target.GetType(), path.Substring(path.LastIndexOf('.') + 1));
                if (dp == null) continue;
                target.SetAnimated(dp, ValueCoercion.ConvertTo(v, dp.PropertyType), false);
                _applied.Add(new KeyValuePair<DependencyObject, DependencyProperty>(target, dp));
            }
            _active = true;
            var ui = System.Windows.Threading.Dispatcher.Ui;
            if (ui.IsRunning) ui.Enqueue(() => { if (_active) RaiseCompleted(); }, true);
        }

        public void Stop()
        {
            foreach (var kv in _applied) kv.Key.SetAnimated(kv.Value, null, true);
            _applied.Clear();
            _active = false;
        }

        public void Pause() { }
        public void Resume() { }
    }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public object Value { get; set; }
    }

    public sealed class DiscreteObjectKeyFrame : ObjectKeyFrame { }
    public sealed class ObjectKeyFrameCollection : PresentationFrameworkCollection<ObjectKeyFrame> { }

    [ContentProperty("KeyFrames")]
    public sealed class ObjectAnimationUsingKeyFrames : Timeline
    {
        public ObjectKeyFrameCollection KeyFrames { get; } = new ObjectKeyFrameCollection();
        internal override object FinalValue
        {
            get
            {
                ObjectKeyFrame last = null;
                foreach (ObjectKeyFrame k in KeyFrames) if (last == null || k.KeyTime.TimeSpan >= last.KeyTime.TimeSpan) last = k;
                return last == null ? DependencyProperty.UnsetValue : last.Value;
            }
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        internal override object FinalValue => AutoReverse ? From ?? DependencyProperty.UnsetValue : To ?? (From.HasValue ? From + (By ?? 0) : null) ?? DependencyProperty.UnsetValue;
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
        public double StrokeThickness { get; set; } = 1.0;
        public Stretch Stretch { get; set; }
    }

    public sealed class Ellipse : Shape { }
    public sealed class Rectangle : Shape { }
    public sealed class Path : Shape { public Geometry Data { get; set; } }
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public string Name { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 11.0;
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
    }

    public abstract class Inline : TextElement { }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(Run), "");
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value ?? ""); }
    }

    public sealed class LineBreak : Inline { }
    public sealed class InlineCollection : PresentationFrameworkCollection<Inline> { }
}

namespace System.Windows.Ink
{
    public sealed class Stroke : DependencyObject { }
}
