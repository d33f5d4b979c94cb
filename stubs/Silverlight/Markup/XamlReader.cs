// XAML reader of the Silverlight runtime stand-in: the public entry XamlReader.Load and XamlParseException.
using System;

namespace System.Windows.Markup
{
    /// <summary>Builds an object tree from loose XAML text (no code-behind: event attributes are refused).</summary>
    public static class XamlReader
    {
        public static object Load(string xaml)
        {
            return XamlLoader.Load(xaml);
        }
    }

    /// <summary>Thrown when XAML cannot be read or built; the message names the line.</summary>
    public class XamlParseException : Exception
    {
        public XamlParseException() { }
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
        public XamlParseException(string message, int lineNumber, int linePosition, Exception innerException = null)
            : base(message, innerException)
        {
            LineNumber = lineNumber;
            LinePosition = linePosition;
        }

        public int LineNumber { get; private set; }
        public int LinePosition { get; private set; }
    }
}
