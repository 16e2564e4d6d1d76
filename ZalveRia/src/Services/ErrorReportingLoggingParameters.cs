namespace ZalveRia.Services
{
    public static class ErrorReportingLoggingParameters
    {
        public const int LogToCrashiltyic = 200;
    }
}
