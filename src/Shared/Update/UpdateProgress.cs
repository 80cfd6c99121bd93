/*
 * Progress snapshot: a status key with its format arguments, and byte counts for the current file
 * and the whole update.
 */
namespace Shared.Update
{
    public sealed class UpdateProgress
    {
        public string StatusKey { get; set; }
        public object[] Args { get; set; }
        public long CurrentFileDownloaded { get; set; }
        public long CurrentFileSize { get; set; }
        public long TotalBytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
    }
}
