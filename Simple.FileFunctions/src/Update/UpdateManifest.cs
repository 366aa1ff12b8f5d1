using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// The update descriptor published alongside each release: the version, the payload's file, size and SHA-256, the
    /// components to register and the files the payload must contain.</summary>
    public sealed class UpdateManifest
    {
        public string ProductVersion { get; private set; }
        public string Released { get; private set; }
        public string MinimumVersion { get; private set; }
        public string Notes { get; private set; }

        public string PayloadFile { get; private set; }
        public long PayloadSizeBytes { get; private set; }
        public string PayloadSha256 { get; private set; }

        /// <summary>Directory prefixes stripped from member paths when the payload is extracted.</summary>
        public int StripComponents { get; private set; }

        /// <summary>Assemblies to register, paths relative to the installation folder.</summary>
        public IList<string> RegisterAssemblies { get; private set; }

        /// <summary>OCX files to register, paths relative to the installation folder.</summary>
        public IList<string> RegisterOcx { get; private set; }

        /// <summary>Paths that must be present in the extracted payload before anything in the installation is changed.</summary>
        public IList<string> Sentinels { get; private set; }

        public static UpdateManifest Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new UpdateException("The update manifest was empty.");

            JObject m;
            try { m = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException ex) { throw new UpdateException("The update manifest could not be read. The download may be incomplete.", ex); }

            // Manifests are rejected unless the format is exactly 1, so an updater never reads a
            // layout it does not know.
            int format = (int?)m["manifestVersion"] ?? 0;
            if (format != 1)
                throw new UpdateException("This update was published for a newer updater (manifest format " + format + "). Install the current release first.");

            var payload = m["payload"];
            if (payload == null) throw new UpdateException("The update manifest does not describe a payload.");

            var manifest = new UpdateManifest
            {
                ProductVersion = (string)m["productVersion"],
                Released = (string)m["released"] ?? string.Empty,
                MinimumVersion = (string)m["minimumVersion"] ?? string.Empty,
                Notes = (string)m["notes"] ?? string.Empty,
                PayloadFile = (string)payload["file"],
                PayloadSizeBytes = (long?)payload["sizeBytes"] ?? 0,
                PayloadSha256 = ((string)payload["sha256"] ?? string.Empty).ToLowerInvariant(),
                StripComponents = (int?)payload["stripComponents"] ?? 0,
                RegisterAssemblies = ReadList(m["registerAssemblies"]),
                RegisterOcx = ReadList(m["registerOcx"]),
                Sentinels = ReadList(m["sentinels"])
            };

            if (string.IsNullOrEmpty(manifest.ProductVersion)) throw new UpdateException("The update manifest does not state a product version.");
            // Only the length of 64 is checked here; a value that is not hex simply fails to match
            // later.
            if (manifest.PayloadSha256.Length != 64) throw new UpdateException("The update manifest does not carry a valid payload checksum.");
            // At least one sentinel is required, so an empty or wrong payload cannot pass staging
            // verification.
            if (manifest.Sentinels.Count == 0) throw new UpdateException("The update manifest lists no sentinel files.");

            return manifest;
        }

        private static IList<string> ReadList(JToken token)
        {
            var list = new List<string>();
            var array = token as JArray;
            if (array != null)
                foreach (var item in array) { var value = (string)item; if (!string.IsNullOrWhiteSpace(value)) list.Add(value.Trim()); }
            return list;
        }
    }
}
