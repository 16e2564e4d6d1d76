/*
 * Log files live in a "logs" folder under the app data directory.
 */
using System.IO;
using Xamarin.Essentials;

namespace ZalveRia.Consts
{
    public static class LogsConsts
    {
        public static string LogFolderPath => Path.Combine(FileSystem.AppDataDirectory, "logs");
    }
}
