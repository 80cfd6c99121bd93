/*
 * Reads the launcher configuration from a local data file, runs the optional update against the
 * configured server and prints whether files were replaced. The exit code is 0 on success and 1
 * when the configuration or a download fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.LauncherConfig;
using Shared.Update;
using Shared.Utils;

namespace Launcher
{
    internal static class Program
    {
        private static async Task<int> Main()
        {
            try
            {
                // JsonHelper returns null for malformed JSON, so null is turned into
                // InvalidDataException to reach the handler below.
                var config = JsonHelper.Deserialize<ConfigModel>(File.ReadAllText(PathHelper.GetLocalPath("Data/Local/LauncherInfo.bmd")))
                    ?? throw new InvalidDataException("La configuración del launcher está vacía o dañada.");
                using (var client = new HttpClient())
                {
                    bool applied = await new OptionalUpdateService(client).ApplyAsync(config, new ConsoleProgress()).ConfigureAwait(false);
                    Console.WriteLine(applied ? "Los archivos del launcher están actualizados." : "No hay actualizaciones disponibles.");
                }
                return 0;
            }
            catch (Exception e) when (e is InvalidDataException || e is HttpRequestException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private sealed class ConsoleProgress : IProgress<UpdateProgress>
        {
            public void Report(UpdateProgress value)
            {
                Console.WriteLine(value.StatusKey + " " + string.Join(" ", value.Args) + " " + value.TotalBytesDownloaded + "/" + value.TotalBytes);
            }
        }
    }
}
