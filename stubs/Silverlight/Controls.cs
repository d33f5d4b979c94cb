// Stand-in of the Silverlight runtime: controls and panels (System.Windows.Controls, .Primitives). No rendering, no layout.
// ItemsControl puts one element per item into its items panel (default StackPanel): the item itself when it is a
// UIElement, else GetContainerForItemOverride() (null by default), else ItemTemplate.LoadContent(), else a TextBlock
// with the item's text (DisplayMemberPath read by reflection); the item is the element's DataContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public sealed class ControlTemplate : FrameworkTemplate { public Type TargetType { get; set; } }
    public sealed class ItemsPanelTemplate : FrameworkTemplate { }

    public abstract class Control : FrameworkElement
    {
        static DependencyProperty Reg(string n, Type t, object d = null) => DependencyProperty.Reg(n, t, typeof(Control), d);
        public static readonly DependencyProperty IsEnabledProperty = Reg("IsEnabled", typeof(bool), true);
        public static readonly DependencyProperty ForegroundProperty = Reg("Foreground", typeof(Brush));
        public static readonly DependencyProperty FontSizeProperty = Reg("FontSize", typeof(double), 11.0);
        public static readonly DependencyProperty FontWeightProperty = Reg("FontWeight", typeof(FontWeight), FontWeights.Normal);

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public bool IsTabStop { get; set; } = true;
        public int TabIndex { get; set; } = int.MaxValue;
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
        public ControlTemplate Template { get; set; }

        /// <summary>Moves focus here when enabled (with its ancestors), a tab stop and shown.</summary>
        public bool Focus()
        {
            if (!IsEnabledInTree || !IsTabStop || !Tree.IsShown(this)) return false;
            PluginHost.MoveFocus(this);
            return true;
        }

        internal bool IsEnabledInTree
        {
            get { foreach (UIElement u in Route()) if (u is Control c && !c.IsEnabled) return false; return true; }
        }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == IsEnabledProperty && !(bool)e.NewValue && PluginHost.FocusedElement == this) PluginHost.FocusedElement = null;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Reg("Content", typeof(object), typeof(ContentControl));

        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public DataTemplate ContentTemplate { get; set; }

        protected virtual void OnContentChanged(object oldContent, object newContent) { }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (Content is UIElement u) yield return u; } }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property != ContentProperty) return;
            Tree.Orphan(this, e.OldValue as UIElement);
            Tree.Adopt(this, e.NewValue as UIElement);
            OnContentChanged(e.OldValue, e.NewValue);
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Reg("Content", typeof(UIElement), typeof(UserControl));

        public UserControl() { IsTabStop = false; }

        public UIElement Content { get => (UIElement)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (Content != null) yield return Content; } }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property != ContentProperty) return;
            Tree.Orphan(this, e.OldValue as UIElement);
            Tree.Adopt(this, e.NewValue as UIElement);
        }
    }

    /// <summary>Children of a panel: adding sets Parent (and shows the element if the panel is shown).</summary>
    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
        readonly DependencyObject _owner;
        internal UIElementCollection(DependencyObject owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            Tree.Adopt(_owner, item ?? throw new ArgumentNullException(nameof(item)));
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement old = this[index];
            base.RemoveItem(index);
            Tree.Orphan(_owner, old);
        }

        protected override void SetItem(int index, UIElement item)
        {
            Tree.Orphan(_owner, this[index]);
            Tree.Adopt(_owner, item ?? throw new ArgumentNullException(nameof(item)));
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            var old = new List<UIElement>(this);
            base.ClearItems();
            foreach (UIElement e in old) Tree.Orphan(_owner, e);
        }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        internal override IEnumerable<DependencyObject> LogicalChildren => new List<DependencyObject>(Children);
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition> { }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
        public static void SetRow(FrameworkElement element, int value) => element.SetValue(RowProperty, value);
        public static int GetColumn(FrameworkElement element) => (int)element.GetValue(ColumnProperty);
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
        public static int GetRowSpan(FrameworkElement element) => (int)element.GetValue(RowSpanProperty);
        public static void SetRowSpan(FrameworkElement element, int value) => element.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(FrameworkElement element) => (int)element.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(FrameworkElement element, int value) => element.SetValue(ColumnSpanProperty, value);
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), null);
        public static double GetLeft(UIElement element) => (double)element.GetValue(LeftProperty);
        public static void SetLeft(UIElement element, double length) => element.SetValue(LeftProperty, length);
        public static double GetTop(UIElement element) => (double)element.GetValue(TopProperty);
        public static void SetTop(UIElement element, double length) => element.SetValue(TopProperty, length);
    }

    /// <summary>Base of the one-child elements (Border, Viewbox).</summary>
    [ContentProperty("Child")]
    public abstract class Decorator : FrameworkElement
    {
        UIElement _child;
        public UIElement Child
        {
            get => _child;
            set { if (_child == value) return; Tree.Orphan(this, _child); Tree.Adopt(this, value); _child = value; }
        }
        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (_child != null) yield return _child; } }
    }

    public class Border : Decorator
    {
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }

    public class Viewbox : Decorator
    {
        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public class Button : ButtonBase { }
    public class CheckBox : ToggleButton { }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        /// <summary>Raises Click, then opens NavigateUri (a browser call) when set.</summary>
        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null) PluginHost.RaiseBrowserCall("browser: open " + NavigateUri.OriginalString + " " + (string.IsNullOrEmpty(TargetName) ? "_self" : TargetName));
        }
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        protected internal override void OnToggle() => IsChecked = true;

        /// <summary>Unchecks the others of the group: same GroupName under the same root, or (no name) same parent.</summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            var others = new List<RadioButton>();
            if (!string.IsNullOrEmpty(GroupName))
            {
                UIElement root = this;
                foreach (UIElement u in Route()) root = u;
                Collect(root, others);
            }
            else if (_parent != null)
                foreach (DependencyObject d in PluginHost.GetChildren(_parent)) if (d is RadioButton rb) others.Add(rb);
            foreach (RadioButton rb in others)
                if (rb != this && rb.GroupName == GroupName && rb.IsChecked == true) rb.IsChecked = false;
            base.OnChecked(e);
        }

        static void Collect(DependencyObject d, List<RadioButton> list)
        {
            if (d is RadioButton rb) list.Add(rb);
            foreach (DependencyObject c in PluginHost.GetChildren(d)) Collect(c, list);
        }
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(TextBox), "");
        int _selStart, _selLen;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value ?? ""); }
        public int MaxLength { get; set; }
        public bool IsReadOnly { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public int SelectionStart { get => Math.Min(_selStart, Text.Length); set { _selStart = Math.Max(0, value); _selLen = 0; } }
        public int SelectionLength { get => Math.Max(0, Math.Min(_selLen, Text.Length - SelectionStart)); set => _selLen = Math.Max(0, value); }
        public void Select(int start, int length) { _selStart = Math.Max(0, start); _selLen = Math.Max(0, length); }
        public void SelectAll() => Select(0, Text.Length);

        public event TextChangedEventHandler TextChanged;

        /// <summary>Typed text replaces the selection (else goes in at the caret, the end after a set), within MaxLength.</summary>
        internal void InsertTyped(string s)
        {
            int start = SelectionStart, len = SelectionLength;
            if (IsReadOnly || (MaxLength > 0 && Text.Length - len + s.Length > MaxLength)) return;
            Text = Text.Substring(0, start) + s + Text.Substring(start + len);
            _selStart = start + s.Length;
        }

        internal void Backspace()
        {
            int start = SelectionStart, len = SelectionLength;
            if (IsReadOnly || (len == 0 && start == 0)) return;
            if (len == 0) { start--; len = 1; }
            Text = Text.Substring(0, start) + Text.Substring(start + len);
            _selStart = start;
        }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property != TextProperty) return;
            _selStart = ((string)e.NewValue ?? "").Length; _selLen = 0;
            TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
        }
    }

    public sealed class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Reg("Password", typeof(string), typeof(PasswordBox), "");

        public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value ?? ""); }
        public int MaxLength { get; set; }
        public char PasswordChar { get; set; } = '\u25CF';
        public event RoutedEventHandler PasswordChanged;

        internal void InsertTyped(string s) { if (MaxLength <= 0 || Password.Length + s.Length <= MaxLength) Password += s; }
        internal void Backspace() { if (Password.Length > 0) Password = Password.Substring(0, Password.Length - 1); }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == PasswordProperty) PasswordChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    [ContentProperty("Inlines")]
    public sealed class TextBlock : FrameworkElement
    {
        static DependencyProperty Reg(string n, Type t, object d = null) => DependencyProperty.Reg(n, t, typeof(TextBlock), d);
        public static readonly DependencyProperty TextProperty = Reg("Text", typeof(string), "");
        public static readonly DependencyProperty ForegroundProperty = Reg("Foreground", typeof(Brush));
        public static readonly DependencyProperty FontSizeProperty = Reg("FontSize", typeof(double), 11.0);
        public static readonly DependencyProperty FontWeightProperty = Reg("FontWeight", typeof(FontWeight), FontWeights.Normal);

        /// <summary>The text property, or the text of the Runs when the content is made of inlines.</summary>
        public string Text
        {
            get
            {
                if (Inlines.Count == 0) return (string)GetValue(TextProperty);
                var sb = new System.Text.StringBuilder();
                foreach (Inline i in Inlines) sb.Append(i is Run r ? r.Text : i is LineBreak ? "\n" : "");
                return sb.ToString();
            }
            set => SetValue(TextProperty, value ?? "");
        }
        public InlineCollection Inlines { get; } = new InlineCollection();
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == TextProperty) Inlines.Clear();
        }
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; } = ScrollBarVisibility.Visible;
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>Holds the page it shows (Source or an HTML string); nothing is rendered.</summary>
    public sealed class WebBrowser : FrameworkElement
    {
        public Uri Source { get; set; }
        public string Html { get; private set; }
        public void Navigate(Uri uri) => Source = uri;
        public void NavigateToString(string html) => Html = html;
    }

    public static class ToolTipService
    {
        public static readonly DependencyProperty ToolTipProperty = DependencyProperty.RegisterAttached("ToolTip", typeof(object), typeof(ToolTipService), null);
        public static object GetToolTip(DependencyObject element) => element.GetValue(ToolTipProperty);
        public static void SetToolTip(DependencyObject element, object value) => element.SetValue(ToolTipProperty, value);
    }

    /// <summary>The items: XAML content, or a copy of ItemsSource when that is set (then read-only).</summary>
    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
        readonly ItemsControl _owner;
        bool _mirroring;
        internal ItemCollection(ItemsControl owner) { _owner = owner; }

        internal void Mirror(IEnumerable source)
        {
            _mirroring = true;
            try { base.ClearItems(); if (source != null) foreach (object o in source) base.InsertItem(Count, o); }
            finally { _mirroring = false; }
        }

        void CheckWritable()
        {
            if (!_mirroring && _owner.ItemsSource != null) throw new InvalidOperationException("Operation not supported while ItemsSource is set.");
        }

        protected override void InsertItem(int index, object item) { CheckWritable(); base.InsertItem(index, item); _owner.Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index)); }
        protected override void RemoveItem(int index) { CheckWritable(); object old = this[index]; base.RemoveItem(index); _owner.Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, old, index)); }
        protected override void SetItem(int index, object item) { CheckWritable(); object old = this[index]; base.SetItem(index, item); _owner.Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index)); }
        protected override void ClearItems() { CheckWritable(); base.ClearItems(); _owner.Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); }
    }

    public sealed class ItemContainerGenerator
    {
        readonly ItemsControl _owner;
        internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }
        public DependencyObject ContainerFromIndex(int index) => index >= 0 && index < _owner._containers.Count ? _owner._containers[index] : null;
        public DependencyObject ContainerFromItem(object item) => ContainerFromIndex(_owner.Items.IndexOf(item));
        public int IndexFromContainer(DependencyObject container) => _owner._containers.IndexOf(container);
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Reg("ItemsSource", typeof(IEnumerable), typeof(ItemsControl));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Reg("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl));
        public static readonly DependencyProperty ItemsPanelProperty = DependencyProperty.Reg("ItemsPanel", typeof(ItemsPanelTemplate), typeof(ItemsControl));
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Reg("DisplayMemberPath", typeof(string), typeof(ItemsControl));

        internal readonly List<DependencyObject> _containers = new List<DependencyObject>();
        Panel _host;
        INotifyCollectionChanged _watched;

        public ItemsControl() { Items = new ItemCollection(this); ItemContainerGenerator = new ItemContainerGenerator(this); }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public ItemsPanelTemplate ItemsPanel { get => (ItemsPanelTemplate)GetValue(ItemsPanelProperty); set => SetValue(ItemsPanelProperty, value); }
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
        public ItemCollection Items { get; }
        public ItemContainerGenerator ItemContainerGenerator { get; }

        /// <summary>Stand-in: a container other than the template's content; null (the default) means none.</summary>
        protected virtual DependencyObject GetContainerForItemOverride() => null;
        protected virtual bool IsItemItsOwnContainerOverride(object item) => item is UIElement;
        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (!(element is FrameworkElement fe) || ReferenceEquals(element, item)) return;
            fe.DataContext = item;
            if (element is ContentControl cc && cc.Content == null && !(item is UIElement))
            {
                cc.ContentTemplate = ItemTemplate;
                cc.Content = ItemTemplate == null ? DisplayText(item) : item;
            }
        }
        protected virtual void ClearContainerForItemOverride(DependencyObject element, object item) { }
        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        internal string DisplayText(object item) => Convert.ToString(Reflect.Path(item, DisplayMemberPath)) ?? "";

        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (_host != null) yield return _host; } }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == ItemsSourceProperty)
            {
                if (_watched != null) _watched.CollectionChanged -= OnSourceChanged;
                _watched = e.NewValue as INotifyCollectionChanged;
                if (_watched != null) _watched.CollectionChanged += OnSourceChanged;
                Items.Mirror(e.NewValue as IEnumerable);
                Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            else if (e.Property == ItemsPanelProperty)
            {
                if (_host != null) { _host.Children.Clear(); Tree.Orphan(this, _host); _host = null; }
                Regenerate(null);
            }
            else if (e.Property == ItemTemplateProperty || e.Property == DisplayMemberPathProperty) Regenerate(null);
        }

        void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) { Items.Mirror(ItemsSource); Regenerate(e); }

        internal void Regenerate(NotifyCollectionChangedEventArgs e)
        {
            if (_host == null)
            {
                if (Items.Count == 0 && e == null) return;
                _host = ItemsPanel?.LoadContent() as Panel ?? new StackPanel();
                Tree.Adopt(this, _host);
            }
            for (int i = 0; i < _containers.Count; i++) ClearContainerForItemOverride(_containers[i], i < Items.Count ? Items[i] : null);
            _host.Children.Clear();
            _containers.Clear();
            foreach (object item in Items)
            {
                DependencyObject c = IsItemItsOwnContainerOverride(item) ? item as DependencyObject
                    : GetContainerForItemOverride() ?? ItemTemplate?.LoadContent() ?? new TextBlock { Text = DisplayText(item) };
                PrepareContainerForItemOverride(c, item);
                _containers.Add(c);
                if (c is UIElement u && u._parent == null) _host.Children.Add(u);
            }
            if (e != null) OnItemsChanged(e);
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        protected virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        /// <summary>A press of the button (toggle buttons toggle first).</summary>
        internal void PerformClick() => OnClick();
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Reg("IsChecked", typeof(bool?), typeof(ToggleButton), false);

        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public bool IsThreeState { get; set; }

        public event RoutedEventHandler Checked, Unchecked, Indeterminate;

        protected override void OnClick() { OnToggle(); base.OnClick(); }
        protected internal virtual void OnToggle() => IsChecked = IsChecked == true ? (IsThreeState ? (bool?)null : false) : IsChecked == null ? false : true;
        protected virtual void OnChecked(RoutedEventArgs e) => Checked?.Invoke(this, e);
        protected virtual void OnUnchecked(RoutedEventArgs e) => Unchecked?.Invoke(this, e);
        protected virtual void OnIndeterminate(RoutedEventArgs e) => Indeterminate?.Invoke(this, e);

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property != IsCheckedProperty) return;
            var args = new RoutedEventArgs { OriginalSource = this };
            var v = (bool?)e.NewValue;
            if (v == true) OnChecked(args); else if (v == false) OnUnchecked(args); else OnIndeterminate(args);
        }
    }

    public abstract class RangeBase : Control
    {
        public double Value { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
    }
}
