using System;
using System.IO;
using System.Security.Cryptography;

namespace AlraTec
{
    internal static class Hashing
    {
        /// <summary>Lowercase hex SHA-256 of a file, read as a stream.</summary>
        public static string Sha256File(string path)
        {
            using (var fs = File.OpenRead(path))
                return Convert.ToHexStringLower(SHA256.HashData(fs));
        }
    }
}
