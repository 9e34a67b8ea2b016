/*
 * Lists a channel's published files, each with its size and hex hash, plus the paths to delete,
 * and fingerprints the manifest text itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace AlraTec
{
    internal sealed class ManifestEntry
    {
        public string Path;            // relative, '/'-separated
        public long Size;
        public string Sha256;          // hex
    }

    internal sealed class Manifest
    {
        public List<ManifestEntry> Files = new List<ManifestEntry>();
        public List<string> Deleted = new List<string>();

        /// <summary>SHA-256 of the manifest text: equal exactly when the published manifest is unchanged.</summary>
        [JsonIgnore]
        public string Sha256;

        public long TotalBytes { get { return Files.Sum(e => e.Size); } }

        public static Manifest Parse(string text)
        {
            var m = Json.Parse<Manifest>(text);
            // The hash covers the raw text, not the parsed data, so even a whitespace or key-order
            // change counts as a new manifest.
            m.Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            return m;
        }

        public Dictionary<string, ManifestEntry> ByPath()
        {
            // ToDictionary throws if two entries share a path.
            return Files.ToDictionary(e => e.Path);
        }
    }
}
