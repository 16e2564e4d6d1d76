/*
 * Gives each analytics item its own empty ExpandoObject, so fields can be added to it directly.
 */
using System.Dynamic;

namespace Evnotor.Mobile.CoreStandard.Providers
{
    public abstract class BaseAnalytics
    {
        public dynamic Properties { get; set; }

        protected BaseAnalytics()
        {
            Properties = new ExpandoObject();
        }
    }
}
