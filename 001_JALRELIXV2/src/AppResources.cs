/*
 * Keeps a reference to the application's resource dictionary and looks up localized strings by
 * key.
 */
using System.Windows;

namespace JALRELIX.V2
{
    public static class AppResources
    {
        private static ResourceDictionary _resources;

        public static void Initialize()
        {
            _resources = Application.Current.Resources;
        }

        /// <summary>
        /// Gives '#' plus the key when Initialize has not run or the key is absent, e.g.
        /// '#AppTitle'; a non-string value gives null.
        /// </summary>
        public static string GetString(string key)
        {
            if (_resources?.Contains(key) ?? false)
            {
                return _resources[key] as string;
            }
            return "#" + key;
        }
    }
}
