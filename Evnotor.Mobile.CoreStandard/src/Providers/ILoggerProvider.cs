/*
 * Declares report methods for each severity: verbose, debug, info, warning, error and fatal. Each
 * method takes a category plus either text or, for error and fatal, an exception. Every method
 * defaults eventID to 200. The compiler fills in the calling member's name and source line through
 * caller-info attributes, so callers normally pass only a category and content.
 */
using System;
using System.Runtime.CompilerServices;

namespace Evnotor.Mobile.CoreStandard.Providers
{
    // The main idea of the provider is to create an abstraction for log reporting, 
    // e.g. replace one way of logging with another logging service
    public interface ILoggerProvider
    {
        void ReportVerbose(string category,
                                  string content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        void ReportWarning(string category,
                                  string content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        void ReportError(string category,
                                  string content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        /// <summary>
        /// A string argument selects the text overload and an Exception selects this one. A literal
        /// null as the second argument is ambiguous between the two, so it fails to compile without
        /// a cast.
        /// </summary>
        void ReportError(string category,
                                  Exception exception,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        void ReportFatal(string category,
                                  string content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        /// <summary>
        /// The parameter is named content even though it holds an Exception, so a named-argument
        /// call uses content: here as well.
        /// </summary>
        void ReportFatal(string category,
                                  Exception content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        void ReportInfo(string category,
                                  string content,
                                  int eventID = 200,
                                  [CallerMemberName] string methodName = "",
                                  [CallerLineNumber] int lineNumber = 0);

        void ReportDebug(string category,
                         string content,
                         int eventID = 200,
                         [CallerMemberName] string methodName = "",
                         [CallerLineNumber] int lineNumber = 0);
    }
}
