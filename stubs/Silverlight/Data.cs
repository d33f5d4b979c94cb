// Stand-in of the Silverlight runtime: data binding (System.Windows.Data).
// ValueCoercion (internal) converts values, strings above all, to a property's type as XAML attributes are converted.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>
    /// This Binding carries only a path, mode, converter, converter parameter and source, unlike
    /// Silverlight's Binding, which also has ElementName, RelativeSource, StringFormat,
    /// FallbackValue and TargetNullValue.
    /// </summary>
    public class Binding
    {
        public Binding() { }
        public Binding(string path) { if (path != null) Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; } = BindingMode.OneWay;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    /// <summary>One binding of one target property: follows the path from the source (DataContext by default) through
    /// INotifyPropertyChanged objects; TwoWay pushes target changes back (TextBox.Text on LostFocus or UpdateSource()).</summary>
    public sealed class BindingExpression
    {
        readonly FrameworkElement _target;
        readonly List<INotifyPropertyChanged> _watched = new List<INotifyPropertyChanged>();
        object _leafObject;
        PropertyInfo _leafProp;
        bool _resolved, _updatingSource, _updatingTarget, _attached;

        internal BindingExpression(FrameworkElement target, DependencyProperty dp, Binding binding) { _target = target; Property = dp; ParentBinding = binding; }

        public Binding ParentBinding { get; }
        internal DependencyProperty Property { get; }

        internal void Attach() { _attached = true; Refresh(); }
        internal void Refresh() { if (_attached) { Resolve(); UpdateTarget(); } }

        internal void Detach() { _attached = false; Unwatch(); }

        void Unwatch()
        {
            foreach (INotifyPropertyChanged n in _watched) n.PropertyChanged -= OnSourceChanged;
            _watched.Clear();
        }

        void Resolve()
        {
            Unwatch();
            _leafObject = null; _leafProp = null; _resolved = false;
            object obj = ParentBinding.Source
                ?? (Property == FrameworkElement.DataContextProperty ? (_target.Parent as FrameworkElement)?.DataContext : _target.DataContext);
            string path = ParentBinding.Path?.Path?.Trim() ?? "";
            if (path == "" || path == ".") { _leafObject = obj; _resolved = true; return; }
            string[] segs = path.Split('.');
            for (int i = 0; i < segs.Length && obj != null; i++)
            {
                if (obj is INotifyPropertyChanged npc) { npc.PropertyChanged += OnSourceChanged; _watched.Add(npc); }
                PropertyInfo pi = Reflect.Property(obj.GetType(), segs[i].Trim().Trim('(', ')'));
                if (pi == null) return;
                if (i < segs.Length - 1) { obj = pi.GetValue(obj); continue; }
                _leafObject = obj; _leafProp = pi; _resolved = true;
            }
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_updatingSource && ParentBinding.Mode != BindingMode.OneTime) Refresh();
        }

        void UpdateTarget()
        {
            object v = Property.DefaultValue;
            if (_resolved)
            {
                v = _leafProp == null ? _leafObject : _leafProp.GetValue(_leafObject);
                if (ParentBinding.Converter != null) v = ParentBinding.Converter.Convert(v, Property.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
                if (v == DependencyProperty.UnsetValue) v = Property.DefaultValue;
            }
            try { v = ValueCoercion.ConvertTo(v, Property.PropertyType); }
            catch (Exception) { v = Property.DefaultValue; }
            _updatingTarget = true;
            try { _target.SetLocal(Property, v, this); }
            finally { _updatingTarget = false; }
        }

        /// <summary>The target changed by code or input: TwoWay pushes now, except TextBox.Text (pushed on LostFocus).</summary>
        internal void OnTargetChanged()
        {
            if (!_updatingTarget && Property != TextBox.TextProperty) UpdateSource();
        }

        /// <summary>TwoWay only; an exception of the source's setter is swallowed.</summary>
        public void UpdateSource()
        {
            if (!_attached || ParentBinding.Mode != BindingMode.TwoWay || _leafProp == null || !_leafProp.CanWrite) return;
            object v = _target.GetValue(Property);
            _updatingSource = true;
            try
            {
                if (ParentBinding.Converter != null) v = ParentBinding.Converter.ConvertBack(v, _leafProp.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
                _leafProp.SetValue(_leafObject, ValueCoercion.ConvertTo(v, _leafProp.PropertyType));
            }
            catch (Exception) { }
            finally { _updatingSource = false; }
        }
    }

    internal static class ValueCoercion
    {
        internal static object ConvertTo(object value, Type target)
        {
            if (target == typeof(object)) return value;
            if (value == null) return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            Type u = Nullable.GetUnderlyingType(target) ?? target;
            return u.IsInstanceOfType(value) ? value : FromString(System.Convert.ToString(value, CultureInfo.InvariantCulture), u);
        }

        static double ParseDouble(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>A XAML attribute string as a value of type <paramref name="u"/>.</summary>
        internal static object FromString(string s, Type u)
        {
            u = Nullable.GetUnderlyingType(u) ?? u;
            string t = s.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (u == typeof(string) || u == typeof(object)) return s;
            if (u.IsEnum) return Enum.Parse(u, t, true);
            if (u == typeof(bool)) return bool.Parse(t);
            if (u == typeof(double)) return ParseDouble(t);
            if (u.IsPrimitive) return System.Convert.ChangeType(t, u, inv);
            if (u == typeof(Thickness))
            {
                double[] d = Array.ConvertAll(t.Split(','), ParseDouble);
                // Only one or four comma-separated values are read in this stub, so "10,5" fails
                // here, while Silverlight's XAML also takes two values, as left-right and
                // top-bottom.
                return d.Length == 1 ? new Thickness(d[0]) : new Thickness(d[0], d[1], d[2], d[3]);
            }
            if (u == typeof(GridLength))
            {
                if (t == "Auto") return GridLength.Auto;
                if (t.EndsWith("*")) return new GridLength(t.Length == 1 ? 1.0 : ParseDouble(t.TrimEnd('*')), GridUnitType.Star);
                return new GridLength(ParseDouble(t), GridUnitType.Pixel);
            }
            if (u == typeof(Color)) return Color.Parse(t);
            if (u.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(Color.Parse(t));
            // Duration is read only as a TimeSpan in this stub, so "Automatic" and "Forever" throw
            // here, while Silverlight's XAML accepts both.
            if (u == typeof(Duration)) return new Duration(TimeSpan.Parse(t, inv));
            if (u == typeof(KeyTime)) return KeyTime.FromTimeSpan(TimeSpan.Parse(t, inv));
            if (u == typeof(Cursor) || u == typeof(FontWeight))
            {
                PropertyInfo pi = u.Assembly.GetType(u.FullName + "s")?.GetProperty(t, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                return pi != null ? pi.GetValue(null) : throw new FormatException("Unknown " + u.Name + ": " + s);
            }
            ConstructorInfo ctor = u.GetConstructor(new[] { typeof(string) });
            if (ctor != null) return ctor.Invoke(new object[] { s });
            throw new FormatException("Cannot convert \"" + s + "\" to " + u.Name + ".");
        }
    }
}
