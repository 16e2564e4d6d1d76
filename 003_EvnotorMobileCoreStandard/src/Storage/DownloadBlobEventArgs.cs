namespace Evnotor.Mobile.CoreStandard.Storage
{
    /// <summary>
    /// Percent is a whole number and can exceed 100 on the last block.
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
