/*
 * Holds shared HTTP constants: a status-code key string, a default status code of Unused, and a
 * sixty-second timeout.
 */
using System.Net;

namespace Evnotor.Mobile.CoreStandard.Consts
{
    public static class HTTPConsts
    {
        public const string HTTPExceptionStatusCodeKey = "StatusCode";
        public const System.Net.HttpStatusCode DefaultHttpStatusCode = System.Net.HttpStatusCode.Unused;
        public const double TimeoutInSeconds = 60;
    }
}
