/*
 * XAML markup extension that turns a resource key into text for the current AppResources culture,
 * looked up through one lazily built ResourceManager.
 */
using System;
using System.Resources;
using System.Reflection;
using ZalveRia.Resources.Translations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalveRia.Views.MarkupExtensions
{
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        /// <summary>
        /// The base name is the assembly name plus the resource path; it is built on first use and
        /// shared by every instance.
        /// </summary>
        private static readonly Lazy<ResourceManager> RManager = new Lazy<ResourceManager>(() =>
            new ResourceManager(typeof(TranslateExtension).GetTypeInfo().Assembly.GetName().Name + ".Resources.Translations.AppResources", typeof(TranslateExtension).GetTypeInfo().Assembly));

        public string Text { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A missing key gives an empty string rather than null.
            if (Text == null)
                return "";

            var ci = AppResources.Culture;
            var translation = RManager.Value.GetString(Text, ci);

            // Falls back to the key itself when no translation exists.
            return translation ?? Text;
        }
    }
}
