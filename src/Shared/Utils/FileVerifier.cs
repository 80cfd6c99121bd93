/*
 * Streams a file through SHA-256 and returns the digest as uppercase hexadecimal with no
 * separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Shared.Utils
{
    public static class FileVerifier
    {
        public static string ComputeHash(string path)
        {
            using (var stream = File.OpenRead(path))
                return Convert.ToHexString(SHA256.HashData(stream));
        }
    }
}
