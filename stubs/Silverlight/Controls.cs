// Stand-in of the Silverlight runtime: controls and panels (System.Windows.Controls, .Primitives). No rendering, no layout.
// ItemsControl puts one element per item into its items panel (default StackPanel): the item itself when it is a
// UIElement, else GetContainerForItemOverride() (null by default), else ItemTemplate.LoadContent(), else a TextBlock
// with the item's text (DisplayMemberPath read by reflection); the item is the element's DataContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public sealed class ItemsPanelTemplate : FrameworkTemplate { }

    public abstract class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Reg("IsEnabled", typeof(bool), typeof(Control), true);
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Reg("Foreground", typeof(Brush), typeof(Control));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Reg("FontSize", typeof(double), typeof(Control), 11.0);

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public bool IsTabStop { get; set; } = true;
        public int TabIndex { get; set; } = int.MaxValue;
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        /// <summary>
        /// Background, BorderThickness and Padding are plain properties in this stub with no
        /// dependency property behind them, unlike Silverlight, where Control registers
        /// BackgroundProperty, BorderThicknessProperty and PaddingProperty; setting them raises no
        /// property change here.
        /// </summary>
        public Brush Background { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        /// <summary>Moves focus here when enabled (with its ancestors), a tab stop and shown.</summary>
        public bool Focus()
        {
            if (!IsEnabledInTree || !IsTabStop || !Tree.IsShown(this)) return false;
            PluginHost.MoveFocus(this);
            return true;
        }

        internal bool IsEnabledInTree => Route().All(u => !(u is Control c) || c.IsEnabled);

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

        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (Content is UIElement u) yield return u; } }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == ContentProperty) Tree.Replace(this, e);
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
            if (e.Property == ContentProperty) Tree.Replace(this, e);
        }
    }

    /// <summary>Children of a panel: adding sets Parent (and shows the element if the panel is shown).</summary>
    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
        readonly DependencyObject _owner;
        internal UIElementCollection(DependencyObject owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            Tree.Adopt(_owner, item);
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement old = this[index];
            base.RemoveItem(index);
            Tree.Orphan(_owner, old);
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

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public PresentationFrameworkCollection<RowDefinition> RowDefinitions { get; } = new PresentationFrameworkCollection<RowDefinition>();
        public PresentationFrameworkCollection<ColumnDefinition> ColumnDefinitions { get; } = new PresentationFrameworkCollection<ColumnDefinition>();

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

    public class Border : Decorator { }
    public class Viewbox : Decorator { }
    public class Button : ButtonBase { }
    public class CheckBox : ToggleButton { }
    /// <summary>
    /// This stub has no NavigateUri or TargetName, so a press only raises Click, unlike
    /// Silverlight's HyperlinkButton, which also navigates to its NavigateUri.
    /// </summary>
    public class HyperlinkButton : ButtonBase { }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnToggle() => IsChecked = true;

        /// <summary>Unchecks the others of the group: same GroupName under the same root.</summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            // RadioButtons with a null GroupName form one group with every other null-named
            // RadioButton under the same root here, unlike Silverlight, which groups buttons
            // without a GroupName by their parent panel.
            foreach (RadioButton rb in Tree.Subtree(Route().Last()).OfType<RadioButton>())
                if (rb != this && rb.GroupName == GroupName && rb.IsChecked == true) rb.IsChecked = false;
            base.OnChecked(e);
        }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(TextBox), "");
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value ?? ""); }
    }

    public sealed class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Reg("Password", typeof(string), typeof(PasswordBox), "");
        public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value ?? ""); }
        public int MaxLength { get; set; }
    }

    [ContentProperty("Inlines")]
    public sealed class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(TextBlock), "");
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Reg("Foreground", typeof(Brush), typeof(TextBlock));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Reg("FontSize", typeof(double), typeof(TextBlock), 11.0);
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Reg("FontWeight", typeof(FontWeight), typeof(TextBlock), FontWeights.Normal);

        /// <summary>The text property, or the text of the Runs when the content is made of inlines.</summary>
        public string Text
        {
            get => Inlines.Count == 0 ? (string)GetValue(TextProperty) : string.Concat(Inlines.Select(r => r.Text));
            set => SetValue(TextProperty, value ?? "");
        }
        /// <summary>
        /// This collection holds only Run, unlike Silverlight's InlineCollection, which also takes
        /// LineBreak and the other Inline types, so the Text getter joins only the text of Runs.
        /// </summary>
        public PresentationFrameworkCollection<Run> Inlines { get; } = new PresentationFrameworkCollection<Run>();
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;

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
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>Holds the page it shows; nothing is rendered.</summary>
    public sealed class WebBrowser : FrameworkElement
    {
        public Uri Source { get; set; }
    }

    public static class ToolTipService
    {
        public static readonly DependencyProperty ToolTipProperty = DependencyProperty.RegisterAttached("ToolTip", typeof(object), typeof(ToolTipService), null);
        public static object GetToolTip(DependencyObject element) => element.GetValue(ToolTipProperty);
        public static void SetToolTip(DependencyObject element, object value) => element.SetValue(ToolTipProperty, value);
    }

    /// <summary>The items: XAML content, or a copy of ItemsSource when that is set.</summary>
    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
        readonly ItemsControl _owner;
        internal ItemCollection(ItemsControl owner) { _owner = owner; }

        internal void Mirror(IEnumerable source)
        {
            base.ClearItems();
            if (source != null) foreach (object o in source) base.InsertItem(Count, o);
        }

        /// <summary>
        /// Only insertion regenerates; removing an item goes straight to the base collection and
        /// leaves the shown elements unchanged. An Add while ItemsSource is set is accepted here,
        /// unlike Silverlight, which throws InvalidOperationException. The next ItemsSource change
        /// then drops that item, because Mirror refills from the source without coming back through
        /// this override.
        /// </summary>
        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            _owner.Regenerate(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Reg("ItemsSource", typeof(IEnumerable), typeof(ItemsControl));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Reg("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl));
        public static readonly DependencyProperty ItemsPanelProperty = DependencyProperty.Reg("ItemsPanel", typeof(ItemsPanelTemplate), typeof(ItemsControl));
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Reg("DisplayMemberPath", typeof(string), typeof(ItemsControl));

        readonly List<DependencyObject> _containers = new List<DependencyObject>();
        Panel _host;
        INotifyCollectionChanged _watched;

        public ItemsControl() { Items = new ItemCollection(this); }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public ItemsPanelTemplate ItemsPanel { get => (ItemsPanelTemplate)GetValue(ItemsPanelProperty); set => SetValue(ItemsPanelProperty, value); }
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
        public ItemCollection Items { get; }

        /// <summary>Stand-in: a container other than the template's content; null (the default) means none.</summary>
        protected virtual DependencyObject GetContainerForItemOverride() => null;
        /// <summary>
        /// This default only sets the element's DataContext to the item, unlike Silverlight, whose
        /// default also puts the item and ItemTemplate into its ContentPresenter container.
        /// </summary>
        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is FrameworkElement fe && element != item) fe.DataContext = item;
        }
        protected virtual void ClearContainerForItemOverride(DependencyObject element, object item) { }
        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

        internal override IEnumerable<DependencyObject> LogicalChildren { get { if (_host != null) yield return _host; } }

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == ItemsSourceProperty)
            {
                if (_watched != null) _watched.CollectionChanged -= OnSourceChanged;
                _watched = e.NewValue as INotifyCollectionChanged;
                if (_watched != null) _watched.CollectionChanged += OnSourceChanged;
                OnSourceChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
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
            // Every change, even a single added item, clears the panel and builds one element per
            // item again, so no element survives a change. Silverlight's generator adds or removes
            // only the containers of the changed items.
            for (int i = 0; i < _containers.Count; i++) ClearContainerForItemOverride(_containers[i], i < Items.Count ? Items[i] : null);
            _host.Children.Clear();
            _containers.Clear();
            foreach (object item in Items)
            {
                DependencyObject c = item as UIElement ?? GetContainerForItemOverride() ?? ItemTemplate?.LoadContent()
                    ?? new TextBlock { Text = Convert.ToString(Reflect.Path(item, DisplayMemberPath)) ?? "" };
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
        /// <summary>A press of the button (toggle buttons toggle first).</summary>
        internal virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Reg("IsChecked", typeof(bool?), typeof(ToggleButton), false);

        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

        /// <summary>
        /// Only Checked is raised here, unlike Silverlight, whose ToggleButton also raises
        /// Unchecked and Indeterminate and has IsThreeState. OnToggle therefore turns null or true
        /// into false, and false into true.
        /// </summary>
        public event RoutedEventHandler Checked;

        internal override void OnClick() { OnToggle(); base.OnClick(); }
        internal virtual void OnToggle() => IsChecked = IsChecked == false;
        protected virtual void OnChecked(RoutedEventArgs e) => Checked?.Invoke(this, e);

        internal override void OnPropertyChangedInternal(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChangedInternal(e);
            if (e.Property == IsCheckedProperty && (bool?)e.NewValue == true) OnChecked(new RoutedEventArgs { OriginalSource = this });
        }
    }
}
