// Stand-in of the Silverlight runtime: dependency properties, the element tree, styles, resources, visual states (System.Windows).
// Stand-in hooks: DependencyProperty.FromName and Name/PropertyType/OwnerType, NameScope, FrameworkTemplate.Factory, PluginHost.
// Value precedence: animation > local (bindings set local values) > style > inherited (DataContext) > default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public sealed class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty p, object o, object n) { Property = p; OldValue = o; NewValue = n; }
        public DependencyProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback) { DefaultValue = defaultValue; PropertyChangedCallback = propertyChangedCallback; }
        public object DefaultValue { get; }
        public PropertyChangedCallback PropertyChangedCallback { get; }
        internal bool Inherits;
    }

    public sealed class DependencyProperty
    {
        static readonly Dictionary<(Type, string), DependencyProperty> Registered = new Dictionary<(Type, string), DependencyProperty>();
        static readonly Dictionary<(Type, string), DependencyProperty> ClrBacked = new Dictionary<(Type, string), DependencyProperty>();
        public static readonly object UnsetValue = new object();

        DependencyProperty(string name, Type type, Type owner, PropertyMetadata m, PropertyInfo clr) { Name = name; PropertyType = type; OwnerType = owner; Metadata = m; ClrProperty = clr; }

        /// <summary>Stand-in: registered name, value type and registering type.</summary>
        public string Name { get; }
        public Type PropertyType { get; }
        public Type OwnerType { get; }
        internal readonly PropertyMetadata Metadata;
        internal readonly PropertyInfo ClrProperty;
        internal bool Inherits => Metadata != null && Metadata.Inherits;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty(name, propertyType, ownerType, typeMetadata, null);
            lock (Registered) Registered[(ownerType, name)] = dp;
            return dp;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
            => Register(name, propertyType, ownerType, defaultMetadata);

        internal static DependencyProperty Reg(string name, Type type, Type owner, object def = null)
            => Register(name, type, owner, def == null ? null : new PropertyMetadata(def));

        /// <summary>Stand-in hook: the registered property named so on the type or its bases, else one that
        /// reads/writes the public CLR property by reflection, else null.</summary>
        public static DependencyProperty FromName(Type ownerType, string name)
        {
            if (ownerType == null || string.IsNullOrEmpty(name)) return null;
            DependencyProperty dp;
            for (Type t = ownerType; t != null; t = t.BaseType)
            {
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                lock (Registered) if (Registered.TryGetValue((t, name), out dp)) return dp;
            }
            lock (ClrBacked)
            {
                if (ClrBacked.TryGetValue((ownerType, name), out dp)) return dp;
                PropertyInfo pi = Reflect.Property(ownerType, name);
                if (pi == null) return null;
                return ClrBacked[(ownerType, name)] = new DependencyProperty(name, pi.PropertyType, ownerType, null, pi);
            }
        }

        internal object DefaultValue =>
            Metadata?.DefaultValue ?? (PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null ? Activator.CreateInstance(PropertyType) : null);

        public override string ToString() => OwnerType.Name + "." + Name;
    }

    internal static class Reflect
    {
        /// <summary>The most derived public instance property of that name.</summary>
        internal static PropertyInfo Property(Type t, string name)
        {
            for (Type x = t; x != null; x = x.BaseType)
            {
                var pi = x.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.GetIndexParameters().Length == 0) return pi;
            }
            return null;
        }

        internal static object Path(object v, string path)
        {
            if (string.IsNullOrEmpty(path)) return v;
            foreach (string seg in path.Split('.'))
            {
                if (v == null) return null;
                PropertyInfo pi = Property(v.GetType(), seg.Trim());
                v = pi?.GetValue(v);
            }
            return v;
        }
    }

    public abstract class DependencyObject
    {
        Dictionary<DependencyProperty, object> _local, _styled, _animated;
        Dictionary<DependencyProperty, BindingExpression> _bindings;
        internal IDictionary<string, object> _nameScope;

        public Dispatcher Dispatcher => Dispatcher.Ui;

        public object GetValue(DependencyProperty dp)
        {
            if (dp.ClrProperty != null) return dp.ClrProperty.GetValue(this);
            object v;
            if (_animated != null && _animated.TryGetValue(dp, out v)) return v;
            if (_local != null && _local.TryGetValue(dp, out v)) return v;
            if (_styled != null && _styled.TryGetValue(dp, out v)) return v;
            if (dp.Inherits && InheritanceParent != null) return InheritanceParent.GetValue(dp);
            return dp.DefaultValue;
        }

        /// <summary>Sets the local value; a OneWay binding on the property is removed, a TwoWay one pushes it.</summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            BindingExpression be = GetBindingCore(dp);
            if (be != null && be.ParentBinding.Mode != BindingMode.TwoWay) { be.Detach(); _bindings.Remove(dp); }
            SetLocal(dp, value, null);
        }

        public void ClearValue(DependencyProperty dp)
        {
            BindingExpression be = GetBindingCore(dp);
            if (be != null) { be.Detach(); _bindings.Remove(dp); }
            if (_local != null && _local.ContainsKey(dp)) Change(dp, () => _local.Remove(dp));
        }

        void Change(DependencyProperty dp, Action mutate)
        {
            object old = GetValue(dp);
            mutate();
            object nw = GetValue(dp);
            if (!Equals(old, nw)) RaiseChanged(dp, old, nw);
        }

        internal void SetLocal(DependencyProperty dp, object value, BindingExpression from)
        {
            if (dp.ClrProperty != null) { dp.ClrProperty.SetValue(this, ValueCoercion.ConvertTo(value, dp.PropertyType)); return; }
            Change(dp, () => (_local ??= new Dictionary<DependencyProperty, object>())[dp] = value);
            if (from == null) GetBindingCore(dp)?.OnTargetChanged();
        }

        internal bool HasOwnValue(DependencyProperty dp) =>
            (_local?.ContainsKey(dp) ?? false) || (_styled?.ContainsKey(dp) ?? false) || (_animated?.ContainsKey(dp) ?? false);

        internal void SetAnimated(DependencyProperty dp, object value, bool clear)
        {
            if (clear) { if (_animated != null && _animated.ContainsKey(dp)) Change(dp, () => _animated.Remove(dp)); }
            else Change(dp, () => (_animated ??= new Dictionary<DependencyProperty, object>())[dp] = value);
        }

        internal void ApplyStyleValues(Dictionary<DependencyProperty, object> values)
        {
            if (values != null)
                foreach (var kv in new List<KeyValuePair<DependencyProperty, object>>(values))
                    if (kv.Key.ClrProperty != null) { values.Remove(kv.Key); try { kv.Key.ClrProperty.SetValue(this, kv.Value); } catch (Exception) { } }
            var keys = new HashSet<DependencyProperty>();
            if (_styled != null) keys.UnionWith(_styled.Keys);
            if (values != null) keys.UnionWith(values.Keys);
            var before = new Dictionary<DependencyProperty, object>();
            foreach (var k in keys) before[k] = GetValue(k);
            _styled = values;
            foreach (var k in keys) { object nw = GetValue(k); if (!Equals(before[k], nw)) RaiseChanged(k, before[k], nw); }
        }

        internal void RaiseChanged(DependencyProperty dp, object old, object nw)
        {
            var args = new DependencyPropertyChangedEventArgs(dp, old, nw);
            OnPropertyChangedInternal(args);
            dp.Metadata?.PropertyChangedCallback?.Invoke(this, args);
            if (dp.Inherits)
                foreach (DependencyObject child in PluginHost.GetChildren(this))
                    if (!child.HasOwnValue(dp)) child.RaiseChanged(dp, old, nw);
        }

        internal virtual void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e) { }
        internal virtual DependencyObject InheritanceParent => null;
        internal List<BindingExpression> Bindings => _bindings == null ? new List<BindingExpression>() : new List<BindingExpression>(_bindings.Values);

        internal BindingExpression SetBindingCore(DependencyProperty dp, BindingExpression be)
        {
            GetBindingCore(dp)?.Detach();
            (_bindings ??= new Dictionary<DependencyProperty, BindingExpression>())[dp] = be;
            be.Attach();
            return be;
        }

        internal BindingExpression GetBindingCore(DependencyProperty dp) => _bindings != null && _bindings.TryGetValue(dp, out var be) ? be : null;
    }

    /// <summary>Stand-in hook: a namescope is a name -> object dictionary held by an element.</summary>
    public static class NameScope
    {
        public static void SetNameScope(DependencyObject dependencyObject, IDictionary<string, object> value) => dependencyObject._nameScope = value;
        public static IDictionary<string, object> GetNameScope(DependencyObject dependencyObject) => dependencyObject?._nameScope;
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs { }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { Wrap = 1, NoWrap = 2 }
    public enum GridUnitType { Auto, Pixel, Star }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }
    public enum WindowState { Normal, Minimized, Maximized }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public CornerRadius(double topLeft, double topRight, double bottomRight, double bottomLeft) { TopLeft = topLeft; TopRight = topRight; BottomRight = bottomRight; BottomLeft = bottomLeft; }
        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) { Value = type == GridUnitType.Auto ? 1.0 : value; GridUnitType = type; }
        public static GridLength Auto => new GridLength(1.0, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }

    public struct FontWeight
    {
        internal int Weight;
        public override string ToString() => Weight.ToString();
    }

    public static class FontWeights
    {
        public static FontWeight Light => new FontWeight { Weight = 300 };
        public static FontWeight Normal => new FontWeight { Weight = 400 };
        public static FontWeight SemiBold => new FontWeight { Weight = 600 };
        public static FontWeight Bold => new FontWeight { Weight = 700 };
        public static FontWeight ExtraBold => new FontWeight { Weight = 800 };
    }

    public struct FontStyle
    {
        internal bool Italic;
        public override string ToString() => Italic ? "Italic" : "Normal";
    }

    public static class FontStyles
    {
        public static FontStyle Normal => new FontStyle();
        public static FontStyle Italic => new FontStyle { Italic = true };
    }

    public sealed class TextDecorationCollection { internal TextDecorationCollection() { } }

    public static class TextDecorations
    {
        public static TextDecorationCollection Underline { get; } = new TextDecorationCollection();
    }

    public class PropertyPath : DependencyObject
    {
        public PropertyPath(string path) { Path = path; }
        public string Path { get; }
    }

    /// <summary>Collection base of the Silverlight element collections.</summary>
    public class PresentationFrameworkCollection<T> : Collection<T> { }

    public sealed class Setter : DependencyObject
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty("Setters")]
    public sealed class Style : DependencyObject
    {
        public Type TargetType { get; set; }
        public PresentationFrameworkCollection<Setter> Setters { get; } = new PresentationFrameworkCollection<Setter>();

        internal Dictionary<DependencyProperty, object> Values()
        {
            var d = new Dictionary<DependencyProperty, object>();
            foreach (Setter s in Setters)
                try { d[s.Property] = ValueCoercion.ConvertTo(s.Value, s.Property.PropertyType); } catch (Exception) { }
            return d;
        }
    }

    /// <summary>Template: the XAML reader sets <see cref="Factory"/> to build a fresh copy of the content.</summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal Func<DependencyObject> Factory;
        public DependencyObject LoadContent() => Factory?.Invoke();
    }

    public class DataTemplate : FrameworkTemplate { }

    /// <summary>Resources by key; lookups fall back to MergedDictionaries, last added first. Setting Source loads XAML into it.</summary>
    public class ResourceDictionary : DependencyObject
    {
        readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        Uri _source;

        public PresentationFrameworkCollection<ResourceDictionary> MergedDictionaries { get; } = new PresentationFrameworkCollection<ResourceDictionary>();

        public Uri Source
        {
            get => _source;
            set { _source = value; XamlLoader.LoadInto(this, value); }
        }

        public object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => _items[key] = value;
        }

        bool TryGetValue(object key, out object value)
        {
            if (_items.TryGetValue(key, out value)) return true;
            for (int i = MergedDictionaries.Count - 1; i >= 0; i--) if (MergedDictionaries[i].TryGetValue(key, out value)) return true;
            return false;
        }

        public bool Contains(object key) => TryGetValue(key, out _);
        public void Add(object key, object value) => _items.Add(key, value);
        public ICollection<object> Keys => _items.Keys;
    }

    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Reg("Visibility", typeof(Visibility), typeof(UIElement));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Reg("Opacity", typeof(double), typeof(UIElement), 1.0);

        internal DependencyObject _parent;
        internal bool _live, _loadedOnce;

        public Visibility Visibility { get => (Visibility)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }

        public event KeyEventHandler KeyDown, KeyUp;
        public event RoutedEventHandler GotFocus, LostFocus;
        public event TextCompositionEventHandler TextInputStart;

        /// <summary>
        /// UpdateLayout does nothing in this stub. In Silverlight it runs a synchronous measure and
        /// arrange pass over the element's tree.
        /// </summary>
        public void UpdateLayout() { }

        internal override DependencyObject InheritanceParent => _parent;
        /// <summary>Logical children for tree walks (PluginHost.GetChildren).</summary>
        internal virtual IEnumerable<DependencyObject> LogicalChildren { get { yield break; } }

        internal void RaiseKey(KeyEventArgs e, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, e);
        internal void RaiseFocus(RoutedEventArgs e, bool got) => (got ? GotFocus : LostFocus)?.Invoke(this, e);
        internal void RaiseTextInputStart(TextCompositionEventArgs e) => TextInputStart?.Invoke(this, e);

        internal IEnumerable<UIElement> Route()
        {
            for (DependencyObject d = this; d is UIElement u; d = u._parent) yield return u;
        }
    }

    public abstract class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null) { Inherits = true });
        public static readonly DependencyProperty StyleProperty = DependencyProperty.Reg("Style", typeof(Style), typeof(FrameworkElement));

        internal PresentationFrameworkCollection<VisualStateGroup> _vsGroups;

        public string Name { get; set; } = "";
        public object DataContext { get => GetValue(DataContextProperty); set => SetValue(DataContextProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
        public object Tag { get; set; }
        /// <summary>
        /// Width and Height are plain CLR properties here, so changing them raises no property
        /// change and no SizeChanged. In Silverlight they are dependency properties whose changes
        /// start a new layout pass.
        /// </summary>
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public Cursor Cursor { get; set; }
        public DependencyObject Parent => _parent;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        /// <summary>Own Width/Height when set, else the parent's; a root shown in the plug-in has the window's size.</summary>
        public double ActualWidth => !double.IsNaN(Width) ? Width : _parent is FrameworkElement p ? p.ActualWidth : _live ? PluginHost.WindowWidth : 0;
        public double ActualHeight => !double.IsNaN(Height) ? Height : _parent is FrameworkElement p ? p.ActualHeight : _live ? PluginHost.WindowHeight : 0;

        public event RoutedEventHandler Loaded, Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>Looks the name up in the namescope of the nearest element (this or up Parent) holding one.</summary>
        public object FindName(string name)
        {
            foreach (UIElement u in Route())
                if (u._nameScope != null) return name != null && u._nameScope.TryGetValue(name, out object v) ? v : null;
            return null;
        }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding) => SetBindingCore(dp, new BindingExpression(this, dp, binding));
        public BindingExpression GetBindingExpression(DependencyProperty dp) => GetBindingCore(dp);

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty)
            {
                foreach (BindingExpression be in Bindings) if (be.Property != DataContextProperty) be.Refresh();
            }
            else if (e.Property == StyleProperty) ApplyStyleValues((e.NewValue as Style)?.Values());
        }

        internal void RaiseLoaded(bool loaded) => (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        internal void RaiseSizeChanged() => SizeChanged?.Invoke(this, new SizeChangedEventArgs { OriginalSource = this });
    }

    /// <summary>Joining and leaving the element tree: parent, inherited DataContext, Loaded/Unloaded.</summary>
    internal static class Tree
    {
        internal static void Adopt(DependencyObject parent, UIElement child)
        {
            if (child == null || child._parent == parent) return;
            Reparent(child, parent);
            if (parent is UIElement p && p._live) GoLive(child);
        }

        internal static void Orphan(DependencyObject parent, UIElement child)
        {
            if (child == null || child._parent != parent) return;
            if (child._live) GoDead(child);
            Reparent(child, null);
        }

        /// <summary>A content property changed: the old value leaves the tree, the new one joins it.</summary>
        internal static void Replace(DependencyObject parent, DependencyPropertyChangedEventArgs e)
        {
            Orphan(parent, e.OldValue as UIElement);
            Adopt(parent, e.NewValue as UIElement);
        }

        static void Reparent(UIElement child, DependencyObject parent)
        {
            var dc = FrameworkElement.DataContextProperty;
            object old = child.GetValue(dc);
            child._parent = parent;
            object nw = child.GetValue(dc);
            if (!child.HasOwnValue(dc) && !Equals(old, nw)) child.RaiseChanged(dc, old, nw);
        }

        /// <summary>The element and its logical descendants, parents first.</summary>
        internal static IEnumerable<UIElement> Subtree(UIElement e)
        {
            yield return e;
            foreach (DependencyObject c in e.LogicalChildren)
                if (c is UIElement u) foreach (UIElement d in Subtree(u)) yield return d;
        }

        /// <summary>The subtree is shown: Loaded (then SizeChanged, once per element) is raised from the UI queue.</summary>
        internal static void GoLive(UIElement root)
        {
            var list = Subtree(root).Where(e => !e._live).ToList();
            foreach (UIElement e in list) e._live = true;
            Action raise = () =>
            {
                foreach (UIElement e in list) if (e._live && e is FrameworkElement fe) fe.RaiseLoaded(true);
                // SizeChanged is raised only once per element, right after its first Loaded.
                // Silverlight raises it after every layout pass that changes ActualWidth or
                // ActualHeight.
                foreach (UIElement e in list)
                    if (e._live && !e._loadedOnce && e is FrameworkElement fe) { fe._loadedOnce = true; fe.RaiseSizeChanged(); }
            };
            if (Dispatcher.Ui.IsRunning) Dispatcher.Ui.Enqueue(raise, true); else raise();
        }

        internal static void GoDead(UIElement root)
        {
            var list = Subtree(root).Where(e => e._live).ToList();
            foreach (UIElement e in list) e._live = false;
            foreach (UIElement e in list)
            {
                if (PluginHost.FocusedElement == e) PluginHost.FocusedElement = null;
                (e as FrameworkElement)?.RaiseLoaded(false);
            }
        }

        internal static bool IsShown(UIElement e) => e.Route().All(u => u.Visibility == Visibility.Visible);
    }

    [ContentProperty("States")]
    public sealed class VisualStateGroup : DependencyObject
    {
        internal VisualState CurrentState;
        public string Name { get; set; }
        public PresentationFrameworkCollection<VisualState> States { get; } = new PresentationFrameworkCollection<VisualState>();
    }

    [ContentProperty("Storyboard")]
    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    public class VisualStateManager : DependencyObject
    {
        public static IList GetVisualStateGroups(FrameworkElement obj) => obj._vsGroups ??= new PresentationFrameworkCollection<VisualStateGroup>();

        /// <summary>Looks for the state in the groups of the control's content root; the current state's storyboard is
        /// stopped (undoing it), then the new one's begun.</summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            // The useTransitions argument is ignored, so VisualTransition storyboards never run
            // here as they do in Silverlight. Only a UserControl's Content is searched for groups,
            // so any other control gets false. Silverlight instead looks in a templated control's
            // template root.
            var root = (control as UserControl)?.Content as FrameworkElement;
            foreach (VisualStateGroup g in root?._vsGroups ?? new PresentationFrameworkCollection<VisualStateGroup>())
            {
                VisualState s = g.States.FirstOrDefault(x => x.Name == stateName);
                if (s == null) continue;
                if (g.CurrentState == s) return true;
                g.CurrentState?.Storyboard?.Stop();
                g.CurrentState = s;
                s.Storyboard?.BeginIn(root);
                return true;
            }
            return false;
        }
    }
}
