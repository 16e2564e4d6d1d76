/*
 * NLog renderer ${farmcode} that writes the farm code of the user credentials currently held by
 * LocalService.
 */
using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace ZalveRia.Services.NLog
{
    [LayoutRenderer("farmcode")]
    public class FarmCodeRenderer: LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var userCredentials = LocalService.UserCredentials;
            
            // When no credentials are stored, the literal 0 is written, so those log lines still
            // carry a value in this field.
            if (userCredentials != null)
            {
                builder.Append(userCredentials?.FarmCode);
            }
            else
            {
                builder.Append("0");
            }
        }
    }
}
