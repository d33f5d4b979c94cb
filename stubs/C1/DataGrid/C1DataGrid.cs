// Stands in for ComponentOne's C1.Silverlight.DataGrid.C1DataGrid: one row of cell TextBlocks per item, from its public properties.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.Silverlight.DataGrid
{
    public class C1DataGrid : ItemsControl
    {
        readonly List<StackPanel> _rows = new List<StackPanel>();
        Brush _rowForeground, _alternatingRowForeground;

        /// <summary>
        /// IsReadOnly is only stored, because this stub builds text-only cells with no editing. In
        /// ComponentOne's grid, the same property stops the user from editing cells.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public Brush RowForeground { get { return _rowForeground; } set { _rowForeground = value; Paint(); } }
        public Brush AlternatingRowForeground { get { return _alternatingRowForeground; } set { _alternatingRowForeground = value; Paint(); } }
        // No header row is built; the brush is kept.
        public Brush HeaderForeground { get; set; }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var row = (StackPanel)element;
            row.Children.Clear();
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.GetIndexParameters().Length == 0)
                    row.Children.Add(new TextBlock { Text = System.Convert.ToString(p.GetValue(item, null), CultureInfo.CurrentCulture) ?? "" });
            _rows.Add(row);
            Paint();
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            _rows.Remove(element as StackPanel);
        }

        void Paint()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                Brush b = i % 2 == 1 && _alternatingRowForeground != null ? _alternatingRowForeground : _rowForeground;
                if (b != null)
                    foreach (UIElement cell in _rows[i].Children) ((TextBlock)cell).Foreground = b;
            }
        }
    }
}
