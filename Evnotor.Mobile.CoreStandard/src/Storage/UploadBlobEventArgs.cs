/*
 * Carries the whole-number upload percentage handed to upload progress handlers.
 */
namespace Evnotor.Mobile.CoreStandard.Storage
{
    public class UploadBlobEventArgs
    {
        public int Percent { get; private set; }

        public UploadBlobEventArgs(int percent)
        {
            Percent = percent;
        }
    }
}
