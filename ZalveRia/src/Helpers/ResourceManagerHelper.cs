using System;
using System.Reflection;
using System.Resources;
using ZalveRia.Resources.Translations;

namespace ZalveRia.Helpers
{
    /// <summary>
    /// Helper class to retrieve localized strings from resource files using ResourceManager.
    /// </summary>
    public static class ResourceManagerHelper
    {
        /// <summary>
        /// Built once, on the first lookup. The base name must match the embedded AppResources
        /// resource.
        /// </summary>
        private static readonly Lazy<ResourceManager> RManager = new Lazy<ResourceManager>(() =>
            new ResourceManager("ZalveRia.Resources.Translations.AppResources", typeof(AppResources).GetTypeInfo().Assembly));

        /// <summary>
        /// Gets a localized string value from the resource file using the specified key.
        /// </summary>
        /// <param name="key">The resource key used to look up the localized string.</param>
        /// <returns>The localized string value associated with the specified key, or null if not found.</returns>
        public static string GetString(string key)
        {
            // If AppResources.Culture is null, ResourceManager uses the current UI culture.
            return RManager.Value.GetString(key, AppResources.Culture);
        }
    }
}
