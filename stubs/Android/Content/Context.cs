// Stand-in for Xamarin.Android (Android.Content.Context, ContextWrapper, ContentResolver): the app's handle to the device.
namespace Android.Content
{
    public abstract class Context
    {
        private static readonly ContentResolver Resolver = new ContentResolver();

        public virtual ContentResolver ContentResolver => Resolver;

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual string PackageName => "com.zalveria.app";
    }

    public class ContextWrapper : Context
    {
    }

    public class ContentResolver
    {
        internal ContentResolver()
        {
        }
    }
}
