// The theme package's entry point: creating it merges the package's dictionaries into the application.
using System;
using System.Windows;

namespace Themes
{
    /// <summary>
    /// Merges Colors, Brushes, Button and Slider of this package into Application.Current.Resources,
    /// as /AssemblyName;component/File.xaml. The same source builds the Themes and ThemesGreen
    /// packages, each naming its own assembly.
    /// </summary>
    public class ThemesCollection
    {
        private static readonly string[] Files = { "Colors.xaml", "Brushes.xaml", "Button.xaml", "Slider.xaml" };

        public ThemesCollection()
        {
            string assembly = typeof(ThemesCollection).Assembly.GetName().Name;
            foreach (string file in Files)
            {
                ResourceDictionary dictionary = new ResourceDictionary();
                dictionary.Source = new Uri("/" + assembly + ";component/" + file, UriKind.Relative);
                Application.Current.Resources.MergedDictionaries.Add(dictionary);
            }
        }
    }
}
