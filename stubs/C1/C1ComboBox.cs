// Stands in for ComponentOne's C1.Silverlight.C1ComboBox (selection by index, item or value) and PropertyChangedEventArgs<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace C1.Silverlight
{
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        public PropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    /// <summary>
    /// This stub is a plain ItemsControl that lists its items. It has no drop-down part, which
    /// ComponentOne's combo box opens to show its items.
    /// </summary>
    public class C1ComboBox : ItemsControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
            "SelectedValue", typeof(object), typeof(C1ComboBox),
            new PropertyMetadata(null, (d, e) => ((C1ComboBox)d).OnSelectedValueChanged()));

        int _index = -1;
        object _item;
        bool _selecting;

        public string SelectedValuePath { get; set; }

        public event EventHandler<PropertyChangedEventArgs<object>> SelectedItemChanged;
        public event EventHandler<PropertyChangedEventArgs<int>> SelectedIndexChanged;

        /// <summary>The selected item's value; a value set before the items arrive is kept and applied when they do.</summary>
        public object SelectedValue
        {
            get { return GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        public int SelectedIndex
        {
            get { return _index; }
            set { Select(value); }
        }

        public object SelectedItem
        {
            get { return _item; }
            set { Select(ItemList().IndexOf(value)); }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (SelectedValue != null) OnSelectedValueChanged();
            else if (_item != null && !ItemList().Contains(_item)) Select(-1);
        }

        List<object> ItemList()
        {
            var list = new List<object>();
            IEnumerable source = ItemsSource ?? Items;
            if (source != null) foreach (object o in source) list.Add(o);
            return list;
        }

        void OnSelectedValueChanged()
        {
            if (_selecting) return;
            object value = SelectedValue;
            List<object> items = ItemList();
            for (int i = 0; i < items.Count; i++)
                if (value != null && Equals(Read(items[i], SelectedValuePath), value)) { Select(i); return; }
            // No such item (yet): the value stays and is applied when the items arrive.
        }

        void Select(int index)
        {
            List<object> items = ItemList();
            if (index < -1 || index >= items.Count) index = -1;
            int oldIndex = _index;
            object oldItem = _item;
            _index = index;
            _item = index < 0 ? null : items[index];
            _selecting = true;
            try { if (_item != null || index < 0 && oldItem != null) SelectedValue = _item == null ? null : Read(_item, SelectedValuePath); }
            finally { _selecting = false; }
            if (oldIndex != _index && SelectedIndexChanged != null) SelectedIndexChanged(this, new PropertyChangedEventArgs<int>(oldIndex, _index));
            if (!Equals(oldItem, _item) && SelectedItemChanged != null) SelectedItemChanged(this, new PropertyChangedEventArgs<object>(oldItem, _item));
        }

        // SelectedValuePath: a public property of the item, else its string indexer.
        internal static object Read(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path)) return item;
            Type t = item.GetType();
            PropertyInfo p = t.GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(item, null);
            PropertyInfo indexer = t.GetProperty("Item", new[] { typeof(string) });
            return indexer != null ? indexer.GetValue(item, new object[] { path }) : null;
        }
    }
}
