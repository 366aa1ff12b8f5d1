using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// The single string a distributor gives out, naming a release and where its manifest and payload are found.<para>
    /// It carries no secret. The body is gzip-compressed JSON in URL-safe Base64 with the padding trimmed; line breaks,
    /// spaces and tabs picked up while copying are removed before it is read.</para></summary>
    public sealed class UpdateKey
    {
        /// <summary>The marker every key begins with.</summary>
        public const string Prefix = "SIU1-";

        /// <summary>
        /// The constructor is private, so keys come only from Parse and always pass its checks.
        /// </summary>
        private UpdateKey() { }

        public string Version { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        public string ManifestUrl { get; private set; }
        public string PayloadUrl { get; private set; }
        public string IssuedFor { get; private set; }

        /// <summary>How long the key has left before it expires.</summary>
        public TimeSpan TimeRemaining { get { return ExpiresUtc - DateTime.UtcNow; } }

        /// <summary>
        /// Parses and validates a key. Every failure throws <see cref="UpdateException"/> with a message a person can act on,
        /// because this is the text the distributor is shown when they mistype one.
        /// </summary>
        public static UpdateKey Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new UpdateException("No update key was entered.");

            // Remove line breaks, spaces and tabs picked up while copying.
            string clean = text.Trim();
            // Every space is removed, including spaces inside the key; the Base64 URL alphabet
            // contains none.
            clean = clean.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);

            // The prefix is matched without regard to case.
            if (!clean.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("That does not look like an update key. A key begins with \"" + Prefix + "\". Check that the whole string was copied.");

            string json;
            try { json = Inflate(FromBase64Url(clean.Substring(Prefix.Length))); }
            catch (Exception ex) { throw new UpdateException("The update key is damaged and could not be read. It was most likely truncated when it was copied - ask support to reissue it.", ex); }

            JObject data;
            try { data = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException ex) { throw new UpdateException("The update key is damaged and could not be read.", ex); }

            // A missing "v" counts as format 0 and is refused along with any value other than 1.
            int format = (int?)data["v"] ?? 0;
            if (format != 1)
                throw new UpdateException("This update key was produced by a newer version of the support tools (format " + format + "). Install the current release first.");

            var key = new UpdateKey
            {
                Version = (string)data["ver"],
                ManifestUrl = (string)data["manifest"],
                PayloadUrl = (string)data["payload"],
                IssuedFor = (string)data["for"] ?? string.Empty
            };

            DateTime expires;
            // A date that carries no zone is read as UTC.
            if (!DateTime.TryParse((string)data["exp"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
                throw new UpdateException("The update key does not carry a valid expiry date.");
            key.ExpiresUtc = expires;

            if (string.IsNullOrEmpty(key.Version)) throw new UpdateException("The update key does not say which version it is for.");
            // Both addresses must be absolute https URLs; plain http is refused.
            RequireHttpsUrl(key.ManifestUrl, "manifest");
            RequireHttpsUrl(key.PayloadUrl, "payload");

            // Expiry is checked last, so a damaged key reports its damage rather than an expiry.
            if (key.ExpiresUtc <= DateTime.UtcNow)
                throw new UpdateException("This update key expired on " + key.ExpiresUtc.ToLocalTime().ToString("d MMM yyyy HH:mm") + ". Ask support for a new one.");

            return key;
        }

        /// <summary>As <see cref="Parse"/> but returns instead of throwing - for forms, where a mistyped key is routine.</summary>
        public static bool TryParse(string text, out UpdateKey key, out string error)
        {
            // Only UpdateException is caught; any other exception still propagates.
            try { key = Parse(text); error = null; return true; }
            catch (UpdateException ex) { key = null; error = ex.Message; return false; }
        }

        private static void RequireHttpsUrl(string url, string what)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new UpdateException("The update key's " + what + " address is missing or invalid.");
        }

        private static byte[] FromBase64Url(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores the trimmed padding; for example a 22-character body gets "==". A length
            // that leaves a remainder of 1 cannot be valid and fails in FromBase64String.
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
            }
            return Convert.FromBase64String(b);
        }

        private static string Inflate(byte[] compressed)
        {
            using (var source = new MemoryStream(compressed))
            using (var gz = new GZipStream(source, CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
