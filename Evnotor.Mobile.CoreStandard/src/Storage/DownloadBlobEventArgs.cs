namespace Evnotor.Mobile.CoreStandard.Storage
{
    /// <summary>
    /// Percent is a whole number; the last block reports 100.
    /// </summary>
    public class DownloadBlobEventArgs
    {
        public int Percent { get; private set; }

        public DownloadBlobEventArgs(int percent)
        {
            Percent = percent;
        }
    }
}
