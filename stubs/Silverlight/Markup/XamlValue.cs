// XAML reader of the Silverlight runtime stand-in: converts attribute strings to property values as XAML type converters do.
using System;
using System.Windows.Data;

namespace System.Windows.Markup
{
    internal static class XamlValue
    {
        /// <summary>
        /// The value of <paramref name="s"/> for a property of type <paramref name="type"/>. XAML-only cases are
        /// here (Nullable, Type names such as "Button" or "c1:C1ComboBox" through <paramref name="resolveType"/>);
        /// the value types share the runtime's string conversion used by bindings.
        /// </summary>
        public static object Convert(Type type, string s, Func<string, Type> resolveType = null)
        {
            Type under = Nullable.GetUnderlyingType(type);
            if (under != null)
            {
                if (s == null || s.Trim().Length == 0) return null;
                type = under;
            }
            string v = (s ?? string.Empty).Trim();
            if (type == typeof(Type)) return resolveType != null ? resolveType(v) : Type.GetType(v, true);
            return ValueCoercion.FromString(s ?? string.Empty, type);
        }
    }
}
