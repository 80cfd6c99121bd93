/*
 * Maps forward-slash relative paths onto the application's base directory and rejects any result
 * that leaves it.
 */
using System;
using System.IO;

namespace Shared.Utils
{
    public static class PathHelper
    {
        public static string GetLocalPath(string path)
        {
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // GetFullPath collapses ".." segments before the check, so "a/../../x" resolves above
            // the root and fails; an absolute path replaces the root in Combine and fails too.
            string localPath = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!localPath.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException("La ruta queda fuera de la carpeta del launcher: " + path);
            return localPath;
        }
    }
}
