// Stand-in for FFImageLoading.Forms.Platform (CachedImageRenderer.Init): the image renderer's start-up hook; the headless device draws no images.
namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(bool? enableFastRenderer)
        {
            IsInitialized = true;
        }
    }
}
