/*
 * Opens an embedded resource stream whose manifest name ends with the given file name, ignoring
 * case.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZalveRia.Helpers
{
    public static class EmbeddedResourcesHelper
    {
        public static Stream GetEmbeddedResourceStream(Assembly assembly, string resourceFileName)
        {
            var resourceNames = assembly.GetManifestResourceNames().Where(x => x.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Null comes back when no name matches and also when several do, so a suffix shared by
            // two resources never picks one of them.
            if (resourceNames.Count != 1)
            {
                return null;
            }
            return assembly.GetManifestResourceStream(resourceNames.Single());
        }
    }
}
