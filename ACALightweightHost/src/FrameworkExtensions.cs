/*
 * Adds the two newer framework members that the code calls and that .NET Framework 4.8 and the
 * Polyfill package do not have.
 */
using System.Security.Cryptography;

namespace ACALightweightHost;

internal static class FrameworkExtensions
{
    extension(Path)
    {
        /// <summary>
        /// True for a drive path such as C:\data or a UNC path on Windows, and for a path from the
        /// root on Unix; relative paths such as out\files and drive-relative ones such as C:data
        /// are false.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal);
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }
}
