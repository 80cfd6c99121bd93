/*
 * Downloads an optional update described by a JSON manifest on the configured updates server and
 * writes each listed file in place. ApplyAsync first checks the server addresses and fetches the
 * manifest through FetchManifestAsync. It then runs ValidateManifest, which also rewrites the
 * manifest's paths, and passes the file list to FileScanner. Each returned file is streamed into a
 * temporary sibling file, checked for size and hash, and then moved over the target. Progress is
 * reported per chunk with both the per-file and the overall byte counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Shared.LauncherConfig;
using Shared.Update;
using Shared.Utils;

namespace Launcher
{
    internal sealed class OptionalUpdateService
    {
        /// <summary>
        /// Manifest size cap of 4 MiB (4 × 1024 × 1024 bytes), enforced while the body is read.
        /// </summary>
        private const int MaxManifestBytes = 4194304;
        private readonly HttpClient client;

        internal OptionalUpdateService(HttpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Returns false when no manifest could be fetched. Returns true after every scanned file
        /// is installed. Any invalid address, invalid manifest, size mismatch or hash mismatch
        /// throws, leaving files installed before the failure in place.
        /// </summary>
        internal async Task<bool> ApplyAsync(ConfigModel config, IProgress<UpdateProgress> progress)
        {
            // Only HTTPS is accepted, except plain HTTP when the host is loopback.
            if (!Uri.TryCreate(config.UpdatesURL, UriKind.Absolute, out var baseUri) ||
                baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback))
                throw new InvalidDataException("La dirección de actualizaciones no es válida.");
            // UpdateFilename is resolved against the base, so an absolute value pointing at
            // another scheme or host is rejected by the scheme and authority comparison.
            if (!Uri.TryCreate(baseUri, config.UpdateFilename, out var manifestUri) ||
                manifestUri.Scheme != baseUri.Scheme || manifestUri.Authority != baseUri.Authority)
                throw new InvalidDataException("La dirección del manifiesto no es válida.");
            var manifest = await FetchManifestAsync(manifestUri).ConfigureAwait(false);
            if (manifest == null)
                return false;
            // Must run before scanning because it rewrites each entry's Path to forward-slash
            // form.
            ValidateManifest(manifest);

            var files = await new FileScanner().ScanFiles(manifest.FileList, progress).ConfigureAwait(false);
            long total = 0;
            // checked makes a sum that overflows long throw OverflowException instead of wrapping
            // negative.
            foreach (var file in files) total = checked(total + file.Size);
            long downloaded = 0;
            var filesUri = new Uri(baseUri, "FileList/");
            foreach (var file in files)
            {
                string localPath = PathHelper.GetLocalPath(file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                // The random suffix prevents collisions. Placing the file beside the target keeps
                // Replace and Move on the same volume.
                string temporaryPath = localPath + ".mitologia-" + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // Segments are escaped separately so '/' stays a separator. For example,
                    // "Data/My File.bmd" becomes "Data/My%20File.bmd".
                    string escapedPath = string.Join("/", Array.ConvertAll(file.Path.Split('/'), Uri.EscapeDataString));
                    // The five-minute limit covers the headers and the whole body of this one
                    // file.
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                    using (var response = await client.GetAsync(new Uri(filesUri, escapedPath), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buffer = new byte[65536];
                            long current = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                current += read;
                                // Aborts before writing once the body exceeds the declared size,
                                // so an oversized response never fills the disk.
                                if (current > file.Size)
                                    throw new InvalidDataException("Tamaño de actualización incorrecto: " + file.Path);
                                await output.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                                progress.Report(new UpdateProgress {
                                    StatusKey = "UPDATE_DOWNLOADING", Args = new object[] { file.Path },
                                    CurrentFileDownloaded = current, CurrentFileSize = file.Size,
                                    TotalBytesDownloaded = downloaded + current, TotalBytes = total
                                });
                            }
                            // Catches a body that ended short of the declared size.
                            if (current != file.Size) throw new InvalidDataException("Descarga incompleta: " + file.Path);
                        }
                    }
                    // Compared case-insensitively because the manifest accepts upper- or
                    // lower-case hex.
                    if (!FileVerifier.ComputeHash(temporaryPath).Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("La verificación de la actualización falló: " + file.Path);
                    // File.Replace requires an existing destination, so new files are moved
                    // instead.
                    if (File.Exists(localPath))
                        File.Replace(temporaryPath, localPath, null);
                    else
                        File.Move(temporaryPath, localPath);
                    // Only advanced after a file is installed, so the overall progress counts
                    // completed files plus the current file's bytes.
                    downloaded += file.Size;
                }
                finally
                {
                    // Removes partial or rejected downloads on any failure. After a successful
                    // Replace or Move, the temporary file no longer exists.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
            }
            return true;
        }

        /// <summary>
        /// Network errors, non-success codes, 204 and the five-second timeout all yield null,
        /// meaning no update. An oversized, empty or unparsable manifest throws instead.
        /// </summary>
        private async Task<UpdateManifest> FetchManifestAsync(Uri uri)
        {
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NoContent)
                        return null;
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var content = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                        {
                            // Checked before writing, so the buffer never holds more than
                            // MaxManifestBytes.
                            if (content.Length + read > MaxManifestBytes)
                                throw new InvalidDataException("El manifiesto de actualización es demasiado grande.");
                            content.Write(buffer, 0, read);
                        }
                        var manifest = JsonHelper.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(content.ToArray()));
                        if (manifest == null)
                            throw new InvalidDataException("El manifiesto de actualización está vacío o dañado.");
                        return manifest;
                    }
                }
            }
            catch (HttpRequestException) { return null; }
            catch (OperationCanceledException) { return null; }
        }

        private static void ValidateManifest(UpdateManifest manifest)
        {
            if (manifest == null || manifest.FileList == null)
                throw new InvalidDataException("El manifiesto de actualización no contiene una lista de archivos válida.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.FileList)
            {
                // The hash must be exactly 64 hex digits. The \A and \z anchors reject even a
                // trailing newline, which $ would allow.
                if (file == null || string.IsNullOrWhiteSpace(file.Path) || file.Size < 0 ||
                    file.Hash == null || !Regex.IsMatch(file.Hash, @"\A[0-9a-fA-F]{64}\z"))
                    throw new InvalidDataException("El manifiesto contiene un archivo inválido.");
                // Backslashes are normalized so both separator styles pass the same segment
                // checks.
                string normalized = file.Path.Replace('\\', '/');
                foreach (string segment in normalized.Split('/'))
                {
                    // Rejects empty segments from leading, trailing or doubled slashes, along with
                    // "." and ".." and names ending in space or dot. It also rejects characters
                    // invalid in Windows file names.
                    if (segment.Length == 0 || segment == "." || segment == ".." ||
                        segment.TrimEnd(' ', '.').Length != segment.Length || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidDataException("Ruta de actualización inválida: " + file.Path);
                }
                // Duplicates are detected case-insensitively after normalization, so "a/B" and
                // "A\b" collide. The launcher's own executables and info file can never be
                // overwritten.
                if (!seen.Add(normalized) ||
                    normalized.Equals("Launcher.exe", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("Data/Local/LauncherInfo.bmd", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Archivo de actualización repetido o reservado: " + file.Path);
                // The result is discarded. Any exception from PathHelper.GetLocalPath therefore
                // surfaces during validation, before any download starts.
                PathHelper.GetLocalPath(normalized);
                // Stores the normalized form for the scanner and the download URL.
                file.Path = normalized;
            }
        }
    }
}
