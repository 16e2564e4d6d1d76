/*
 * Reads an HTTP status code stored under StatusCode in an exception's Data, or returns
 * HttpStatusCode.Unused.
 */
using System;
using System.Net;

namespace Evnotor.Mobile.CoreStandard.Extensions
{
    public static class ExceptionExtensions
    {
        public static HttpStatusCode GetHttpStatusCode(this Exception exception)
        {
            var statusCode = HttpStatusCode.Unused;

            if (exception != null && exception.Data?.Contains("StatusCode") == true)
                if (exception.Data["StatusCode"] is HttpStatusCode)
                {
                    statusCode = (HttpStatusCode)exception.Data["StatusCode"];
                }

            return statusCode;
        }
    }
}
