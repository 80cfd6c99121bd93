/*
 * Manifest shape: the list of files, each with a relative path, byte size and expected hash.
 */
using System.Collections.Generic;

namespace Shared.Update
{
    public sealed class UpdateManifest
    {
        public List<UpdateFileInfo> FileList { get; set; }
    }

    public sealed class UpdateFileInfo
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
    }
}
