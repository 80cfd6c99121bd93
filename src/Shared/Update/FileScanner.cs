/*
 * Finds which manifest entries need downloading by checking local files on a thread-pool task.
 * Each entry is reported as it is checked, and an entry is kept when its local file is missing or
 * hashes differently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Utils;

namespace Shared.Update
{
    public sealed class FileScanner
    {
        public Task<List<UpdateFileInfo>> ScanFiles(List<UpdateFileInfo> fileList, IProgress<UpdateProgress> progress)
        {
            return Task.Run(() =>
            {
                var changed = new List<UpdateFileInfo>();
                foreach (var file in fileList)
                {
                    progress.Report(new UpdateProgress { StatusKey = "UPDATE_CHECKING", Args = new object[] { file.Path } });
                    // Throws InvalidDataException for paths resolving outside the launcher folder,
                    // which faults the returned task.
                    string localPath = PathHelper.GetLocalPath(file.Path);
                    // The comparison ignores case because ComputeHash yields uppercase hex while
                    // manifests may use lowercase.
                    if (!File.Exists(localPath) || !FileVerifier.ComputeHash(localPath).Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                        changed.Add(file);
                }
                return changed;
            });
        }
    }
}
