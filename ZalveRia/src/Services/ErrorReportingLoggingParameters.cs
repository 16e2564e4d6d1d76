/*
 * A single integer constant named LogToCrashlytics, for error reporting.
 */
namespace ZalveRia.Services
{
    public static class ErrorReportingLoggingParameters
    {
        public const int LogToCrashlytics = 200;
    }
}
