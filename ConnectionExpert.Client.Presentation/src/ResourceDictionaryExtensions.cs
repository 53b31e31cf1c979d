/*
 * Loads a XAML resource dictionary (e.g. a module's Themes/Generic.xaml) into the application's resources.
 */
using System;
using System.Windows;

namespace ConnectionExpert.Client.Presentation
{
    public static class ResourceDictionaryExtensions
    {
        public static ResourceDictionary ToResourceDictionary(this Uri uri)
        {
            return new ResourceDictionary { Source = uri };
        }

        public static void MergeToAppLevel(this ResourceDictionary dictionary)
        {
            if (Application.Current != null && dictionary != null)
            {
                Application.Current.Resources.MergedDictionaries.Add(dictionary);
            }
        }
    }
}
