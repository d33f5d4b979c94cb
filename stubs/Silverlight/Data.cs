// Stand-in of the Silverlight runtime: data binding (System.Windows.Data) and binding validation errors.
// Errors of an INotifyDataErrorInfo source (and, with ValidatesOnExceptions, exceptions of the source setter) are
// readable as in Silverlight: System.Windows.Controls.Validation.GetErrors(target) / GetHasErrors(target).
// ValueCoercion (internal) converts values, strings above all, to a property's type as XAML attributes are converted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }
    public enum UpdateSourceTrigger { Default = 0, PropertyChanged = 1, Explicit = 3 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public object FallbackValue { get; set; }
    }

    public class Binding : BindingBase
    {
        public Binding() { }
        public Binding(string path) { if (path != null) Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; } = BindingMode.OneWay;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public CultureInfo ConverterCulture { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        public UpdateSourceTrigger UpdateSourceTrigger { get; set; }
        public bool ValidatesOnNotifyDataErrors { get; set; } = true;
        public bool ValidatesOnExceptions { get; set; }
    }

    public abstract class BindingExpressionBase { }

    /// <summary>One binding of one target property: follows the path from the source (DataContext by default) through
    /// INotifyPropertyChanged objects; TwoWay pushes target changes back (TextBox.Text on LostFocus or UpdateSource()).</summary>
    public sealed class BindingExpression : BindingExpressionBase
    {
        readonly DependencyObject _target;
        readonly List<INotifyPropertyChanged> _watched = new List<INotifyPropertyChanged>();
        readonly List<ValidationError> _myErrors = new List<ValidationError>();
        INotifyDataErrorInfo _errorSource;
        object _leafObject;
        PropertyInfo _leafProp;
        string _leafName;
        bool _resolved, _updatingSource, _updatingTarget, _attached;

        internal BindingExpression(DependencyObject target, DependencyProperty dp, Binding binding) { _target = target; Property = dp; ParentBinding = binding; }

        public Binding ParentBinding { get; }
        public object DataItem { get; private set; }
        internal DependencyProperty Property { get; }

        internal void Attach() { _attached = true; Refresh(); }
        internal void Detach() { _attached = false; Unwatch(); SetErrors(new List<ValidationError>()); }
        internal void Refresh() { if (_attached) { Resolve(); UpdateTarget(); } }

        void Unwatch()
        {
            foreach (INotifyPropertyChanged n in _watched) n.PropertyChanged -= OnSourceChanged;
            _watched.Clear();
            if (_errorSource != null) _errorSource.ErrorsChanged -= OnErrorsChanged;
            _errorSource = null;
        }

        object Root()
        {
            if (ParentBinding.Source != null) return ParentBinding.Source;
            var fe = _target as FrameworkElement;
            if (!string.IsNullOrEmpty(ParentBinding.ElementName)) return fe?.FindName(ParentBinding.ElementName);
            if (Property == FrameworkElement.DataContextProperty) return (fe?.Parent as FrameworkElement)?.DataContext;
            return fe?.DataContext;
        }

        void Resolve()
        {
            Unwatch();
            _leafObject = null; _leafProp = null; _leafName = null; _resolved = false;
            object obj = DataItem = Root();
            string path = ParentBinding.Path?.Path?.Trim() ?? "";
            if (path == "" || path == ".") { _leafObject = obj; _resolved = true; return; }
            string[] segs = path.Split('.');
            for (int i = 0; i < segs.Length && obj != null; i++)
            {
                if (obj is INotifyPropertyChanged npc) { npc.PropertyChanged += OnSourceChanged; _watched.Add(npc); }
                string name = segs[i].Trim().Trim('(', ')');
                PropertyInfo pi = Reflect.Property(obj.GetType(), name);
                if (pi == null) return;
                if (i < segs.Length - 1) { obj = pi.GetValue(obj); continue; }
                _leafObject = obj; _leafProp = pi; _leafName = name; _resolved = true;
                _errorSource = obj as INotifyDataErrorInfo;
                if (_errorSource != null) _errorSource.ErrorsChanged += OnErrorsChanged;
            }
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_updatingSource && ParentBinding.Mode != BindingMode.OneTime) Refresh();
        }

        void OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == _leafName) RefreshErrors(null);
        }

        CultureInfo Culture => ParentBinding.ConverterCulture ?? CultureInfo.CurrentCulture;

        void UpdateTarget()
        {
            object v = ParentBinding.FallbackValue ?? Property.DefaultValue;
            if (_resolved)
            {
                v = _leafProp == null ? _leafObject : _leafProp.GetValue(_leafObject);
                if (ParentBinding.Converter != null) v = ParentBinding.Converter.Convert(v, Property.PropertyType, ParentBinding.ConverterParameter, Culture);
                if (v == DependencyProperty.UnsetValue) v = Property.DefaultValue;
            }
            try { v = ValueCoercion.ConvertTo(v, Property.PropertyType); }
            catch (Exception) { v = ParentBinding.FallbackValue ?? Property.DefaultValue; }
            _updatingTarget = true;
            try { _target.SetLocal(Property, v, this); }
            finally { _updatingTarget = false; }
            RefreshErrors(null);
        }

        /// <summary>The target changed by code or input: TwoWay pushes now, except TextBox.Text (LostFocus) and Explicit.</summary>
        internal void OnTargetChanged()
        {
            if (_updatingTarget || ParentBinding.Mode != BindingMode.TwoWay || ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.Explicit) return;
            if (ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.Default && Property == TextBox.TextProperty) return;
            UpdateSource();
        }

        internal bool PushesOnLostFocus => ParentBinding.Mode == BindingMode.TwoWay && ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.Default;

        public void UpdateSource()
        {
            if (!_attached || ParentBinding.Mode != BindingMode.TwoWay || _leafObject == null || _leafProp == null || !_leafProp.CanWrite) return;
            object v = _target.GetValue(Property);
            var errors = new List<ValidationError>();
            _updatingSource = true;
            try
            {
                if (ParentBinding.Converter != null) v = ParentBinding.Converter.ConvertBack(v, _leafProp.PropertyType, ParentBinding.ConverterParameter, Culture);
                _leafProp.SetValue(_leafObject, ValueCoercion.ConvertTo(v, _leafProp.PropertyType));
            }
            catch (Exception ex)
            {
                Exception inner = (ex as TargetInvocationException)?.InnerException ?? ex;
                if (ParentBinding.ValidatesOnExceptions) errors.Add(new ValidationError(inner.Message, inner));
            }
            finally { _updatingSource = false; }
            RefreshErrors(errors);
        }

        void RefreshErrors(List<ValidationError> extra)
        {
            var list = extra ?? new List<ValidationError>();
            if (ParentBinding.ValidatesOnNotifyDataErrors && _errorSource != null && _leafName != null)
            {
                IEnumerable errs = null;
                try { errs = _errorSource.GetErrors(_leafName); } catch (Exception) { }
                if (errs != null) foreach (object o in errs) if (o != null) list.Add(new ValidationError(o, null));
            }
            SetErrors(list);
        }

        void SetErrors(List<ValidationError> list)
        {
            if (_myErrors.Count == 0 && list.Count == 0) return;
            ObservableCollection<ValidationError> all = Validation.Store(_target);
            foreach (ValidationError e in _myErrors) all.Remove(e);
            _myErrors.Clear();
            foreach (ValidationError e in list) { _myErrors.Add(e); all.Add(e); }
        }
    }

    internal static class ValueCoercion
    {
        internal static object ConvertTo(object value, Type target)
        {
            if (target == null || target == typeof(object)) return value;
            if (value == null) return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            Type u = Nullable.GetUnderlyingType(target) ?? target;
            if (u.IsInstanceOfType(value)) return value;
            if (value is string s) return FromString(s, u);
            if (u == typeof(string)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (u.IsEnum) return Enum.ToObject(u, value);
            if (value is IConvertible && u.IsPrimitive) return System.Convert.ChangeType(value, u, CultureInfo.InvariantCulture);
            if (value is Color c && u.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(c);
            if (value is Uri uri && u.IsAssignableFrom(typeof(BitmapImage))) return new BitmapImage(uri);
            return FromString(System.Convert.ToString(value, CultureInfo.InvariantCulture), u);
        }

        static double D(string s)
        {
            s = s.Trim();
            return s == "Auto" || s == "NaN" ? double.NaN : double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static double[] Ds(string s) => Array.ConvertAll(s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries), D);

        /// <summary>A XAML attribute string as a value of type <paramref name="u"/>.</summary>
        internal static object FromString(string s, Type u)
        {
            u = Nullable.GetUnderlyingType(u) ?? u;
            string t = s.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (u == typeof(string) || u == typeof(object)) return s;
            if (u.IsEnum) return Enum.Parse(u, t, true);
            if (u == typeof(bool)) return bool.Parse(t);
            if (u == typeof(double)) return D(t);
            if (u.IsPrimitive || u == typeof(decimal)) return System.Convert.ChangeType(t, u, inv);
            if (u == typeof(Thickness))
            {
                double[] d = Ds(t);
                return d.Length == 1 ? new Thickness(d[0]) : d.Length == 2 ? new Thickness(d[0], d[1], d[0], d[1]) : new Thickness(d[0], d[1], d[2], d[3]);
            }
            if (u == typeof(CornerRadius)) { double[] d = Ds(t); return d.Length == 1 ? new CornerRadius(d[0]) : new CornerRadius(d[0], d[1], d[2], d[3]); }
            if (u == typeof(GridLength))
            {
                if (t.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
                if (t.EndsWith("*")) return new GridLength(t.Length == 1 ? 1.0 : D(t.TrimEnd('*')), GridUnitType.Star);
                return new GridLength(D(t));
            }
            if (u == typeof(Point)) { double[] d = Ds(t); return new Point(d[0], d[1]); }
            if (u == typeof(Size)) { double[] d = Ds(t); return new Size(d[0], d[1]); }
            if (u == typeof(Color)) return Color.Parse(t);
            if (u.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(Color.Parse(t));
            if (u == typeof(Uri)) return new Uri(t, UriKind.RelativeOrAbsolute);
            if (u.IsAssignableFrom(typeof(BitmapImage))) return new BitmapImage(new Uri(t, UriKind.RelativeOrAbsolute));
            if (u == typeof(TimeSpan)) return TimeSpan.Parse(t, inv);
            if (u == typeof(Duration)) return t == "Automatic" ? Duration.Automatic : t == "Forever" ? Duration.Forever : new Duration(TimeSpan.Parse(t, inv));
            if (u == typeof(KeyTime)) return KeyTime.FromTimeSpan(TimeSpan.Parse(t, inv));
            if (u == typeof(TextDecorationCollection)) return t == "Underline" ? TextDecorations.Underline : null;
            if (u == typeof(FontFamily)) return new FontFamily(s);
            if (u == typeof(PropertyPath)) return new PropertyPath(t);
            if (u == typeof(Cursor) || u == typeof(FontWeight) || u == typeof(FontStyle))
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

namespace System.Windows.Controls
{
    public class ValidationError
    {
        internal ValidationError(object errorContent, Exception exception) { ErrorContent = errorContent; Exception = exception; }
        public object ErrorContent { get; }
        public Exception Exception { get; }
        public override string ToString() => Convert.ToString(ErrorContent);
    }

    /// <summary>Errors reported by the bindings of an element.</summary>
    public static class Validation
    {
        static readonly ConditionalWeakTable<DependencyObject, ObservableCollection<ValidationError>> Errors = new ConditionalWeakTable<DependencyObject, ObservableCollection<ValidationError>>();
        static readonly ConditionalWeakTable<DependencyObject, ReadOnlyObservableCollection<ValidationError>> Views = new ConditionalWeakTable<DependencyObject, ReadOnlyObservableCollection<ValidationError>>();

        internal static ObservableCollection<ValidationError> Store(DependencyObject d) => Errors.GetValue(d, k => new ObservableCollection<ValidationError>());
        public static ReadOnlyObservableCollection<ValidationError> GetErrors(DependencyObject element) => Views.GetValue(element, k => new ReadOnlyObservableCollection<ValidationError>(Store(k)));
        public static bool GetHasErrors(DependencyObject element) => Store(element).Count > 0;
    }
}
