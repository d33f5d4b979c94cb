// Stand-in of the Silverlight runtime: System.Windows.Markup.ContentPropertyAttribute.
using System;

namespace System.Windows.Markup
{
    /// <summary>Names the property that a XAML element's child content goes into.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute() { }
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
