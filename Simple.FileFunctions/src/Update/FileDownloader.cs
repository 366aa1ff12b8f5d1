/*
 * Downloads update files over HTTPS through one shared HttpClient and checks them before any
 * caller sees them. GetTextAsync buffers a small text body and rejects it if it starts like an
 * HTML page. DownloadAsync streams the body into a ".part" sibling, optionally through gzip, and
 * hashes each chunk as it is written. It then runs Verify on that file, checking the leading magic
 * bytes, the size and the SHA-256, before File.Replace or File.Move puts it in place. Each refusal
 * is raised as an UpdateException whose text can be shown to a user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// Fetches a file from a URL into a destination, with these checks:<para>
    /// a non-success status is reported, worded by the caller when it supplies a describer;</para><para>
    /// an HTML body is recognised and treated as an error, since a proxy or firewall answering in the file's place is an
    /// ordinary event and not a corrupt file;</para><para>
    /// what is downloaded is verified - the expected bytes lead the file, the size matches when one is given and, when one is
    /// supplied, its SHA-256 is the hash.</para></summary>
    public static class FileDownloader
    {
        /// <summary>
        /// Created once and shared by every request, so its default headers and infinite timeout
        /// apply to all downloads; only the CancellationToken passed to each call can end a stalled
        /// transfer.
        /// </summary>
        public static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            // TLS 1.2 is added to whatever protocols are already enabled, not substituted for
            // them; a runtime that rejects the flag is left with its defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            return new HttpClient { Timeout = Timeout.InfiniteTimeSpan,
                DefaultRequestHeaders = { { "User-Agent", "JalnoNixUpdater/1.0" } } };
        }

        // ------------------------------------------------------------------ text (manifests, keys)

        /// <summary>Reads a small text document - a manifest, or a listing - refusing an HTML page.</summary>
        public static async Task<string> GetTextAsync(string url, string contentDescription,
                                                      Func<int, string, string> describeHttpError, CancellationToken cancel)
        {
            string text;
            // ResponseContentRead buffers the whole body before returning, which suits the small
            // documents read here; the response is disposed before the HTML check, which only
            // needs the string.
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                // A non-success status throws here, before any body is read.
                ThrowIfRefused(response, describeHttpError);
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            // The status alone cannot reveal a proxy or login page returned with 200, so the text
            // itself is inspected.
            if (LooksLikeHtml(text))
                throw new UpdateException("The server returned a web page instead of the " + Describe(contentDescription) +
                    ". The address may be wrong, or authorization may have been refused.");
            return text;
        }

        // ------------------------------------------------------------------ downloads

        /// <summary>
        /// Downloads the request to a destination.<para>
        /// The bytes are written to a sibling file first, verified there, and only then moved into place - so a failure cannot
        /// leave a half-written file where a previous one stood.</para></summary>
        public static async Task<string> DownloadAsync(DownloadRequest request, DownloadProgressHandler progress, CancellationToken cancel)
        {
            // Validated before any directory or file is created.
            if (request == null) throw new ArgumentNullException("request");

            string folder = Path.GetDirectoryName(request.DestinationPath);
            // GetDirectoryName returns empty for a bare file name, which means the current
            // directory, so nothing is created in that case.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // The temp file sits beside the destination, so the final Replace or Move stays within
            // one folder; e.g. "C:\x\setup.zip" is written as "C:\x\setup.zip.part".
            string temp = request.DestinationPath + ".part";

            try
            {
                string hash;
                // ResponseHeadersRead returns once the headers arrive, so the status and
                // Content-Type can reject the response before the body is streamed.
                using (var response = await Http.GetAsync(request.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    ThrowIfRefused(response, request.DescribeHttpError);

                    // A missing Content-Type becomes empty and passes the check; the body is then
                    // still inspected by Verify.
                    var contentType = response.Content.Headers.ContentType != null ? response.Content.Headers.ContentType.MediaType : string.Empty;
                    if (contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new UpdateException(HtmlMessage(request));

                    // Zero when the server sends no Content-Length; the percentage code below
                    // treats zero as an unknown total.
                    long onTheWire = response.Content.Headers.ContentLength.GetValueOrDefault();
                    // The shared client does not decompress automatically, so a declared gzip
                    // content encoding still arrives compressed; a Gunzip request wraps the stream
                    // in a GZipStream.
                    bool decompress = request.Gunzip;

                    // Disposal runs in reverse order, so the hash and file are released first and
                    // the network stream last; CountingStream sits under any GZipStream, so it
                    // sees compressed bytes.
                    using (var network = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var counted = new CountingStream(network))
                    using (Stream source = decompress ? (Stream)new GZipStream(counted, CompressionMode.Decompress) : counted)
                    using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan))
                    using (var sha = SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        long written = 0;
                        int lastPercent = -1;
                        int read;

                        // Reads until the source returns 0; with Gunzip this is the end of the
                        // decompressed data, not of the network stream.
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                            // The hash is built from exactly the bytes written to disk, which are
                            // decompressed when Gunzip is set, so the result never needs the file
                            // reread.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            written += read;

                            // Progress compares like with like: compressed bytes against
                            // Content-Length when decompressing, otherwise bytes written against
                            // Content-Length, falling back to ExpectedSizeBytes.
                            long s = decompress ? counted.BytesRead : written;
                            long t = decompress ? (onTheWire > 0 ? onTheWire : 0) : (onTheWire > 0 ? onTheWire : request.ExpectedSizeBytes);
                            // E.g. 500000 of 2000000 gives 25. With no total, percent is -1, which
                            // equals the initial lastPercent, so the handler is not called at all.
                            int percent = t > 0 ? (int)(s * 100 / t) : -1;
                            // The handler fires only when the whole percent changes, at most about
                            // 101 times; it receives decompressed bytes written and the expected
                            // size, whatever was used for the percentage.
                            if (percent != lastPercent && progress != null) { lastPercent = percent; progress(written, request.ExpectedSizeBytes, percent); }
                        }

                        // An empty final block closes the hash so that sha.Hash can be read.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        hash = Hex(sha.Hash);
                    }
                }

                // Runs only after every stream above is closed, because Verify reopens the temp
                // file to read its head.
                Verify(temp, request, hash);

                // Replace is used when a file already exists at the destination, and Move when
                // there is none yet.
                if (File.Exists(request.DestinationPath))
                    File.Replace(temp, request.DestinationPath, null);
                else
                    File.Move(temp, request.DestinationPath);

                // Returns the lowercase hex SHA-256 of the content as it now sits at the
                // destination.
                return hash;
            }
            finally
            {
                // After a success the temp name no longer exists; after any failure, including
                // cancellation, this removes the partial file.
                TryDelete(temp);
            }
        }

        // ------------------------------------------------------------------ verification

        private static void Verify(string path, DownloadRequest request, string actualHash)
        {
            // Checks run from cheapest to most specific: empty file, magic bytes, size, then hash.
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0) throw new UpdateException("The download produced no data.");

            // On a magic mismatch, the first 200 bytes decide which message is given: any leading
            // "<" reports a web page, anything else an invalid file.
            if (!StartsWith(path, request.ExpectedMagic))
            {
                string head = ReadHead(path, 200);
                if (LooksLikeHtml(head) || head.TrimStart().StartsWith("<", StringComparison.Ordinal))
                    throw new UpdateException(HtmlMessage(request));
                throw new UpdateException("The downloaded file is not a valid " + Describe(request.ContentDescription) + ".");
            }

            // ExpectedSizeBytes is compared with the file on disk, which is the decompressed size
            // when Gunzip is set; zero or less skips the check.
            if (request.ExpectedSizeBytes > 0 && info.Length != request.ExpectedSizeBytes)
                throw new UpdateException("The download is incomplete (" + FormatSize(info.Length) + " of " +
                    FormatSize(request.ExpectedSizeBytes) + "). Try again.");

            // An empty expected hash skips the check; the case-insensitive comparison accepts an
            // uppercase hex value.
            if (!string.IsNullOrEmpty(request.ExpectedSha256) &&
                !string.Equals(actualHash, request.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("The " + Describe(request.ContentDescription) + " failed its integrity check and will not be installed. " +
                    "Download it again; if this repeats, contact support.");
        }

        private static bool StartsWith(string path, byte[] magic)
        {
            // Without magic bytes every file passes this test.
            if (magic == null || magic.Length == 0) return true;
            var head = new byte[magic.Length];
            using (var stream = File.OpenRead(path))
                if (stream.Read(head, 0, magic.Length) < magic.Length) throw new UpdateException("The download was truncated.");
            for (int i = 0; i < magic.Length; i++) if (head[i] != magic[i]) return false;
            return true;
        }

        private static void ThrowIfRefused(HttpResponseMessage response, Func<int, string, string> describe)
        {
            if (response.IsSuccessStatusCode) return;

            int code = (int)response.StatusCode;
            if (describe != null)
            {
                // A describer returning null or empty falls back to the generic message below, so
                // it may word only the codes it cares about.
                string message = describe(code, response.ReasonPhrase);
                if (!string.IsNullOrEmpty(message)) throw new UpdateException(message);
            }
            throw new UpdateException("The server returned an error (" + code + " " + response.ReasonPhrase + "). " +
                "Check the internet connection and try again.");
        }

        /// <summary>How the file is referred to inside a message that may also be shown to a user.</summary>
        private static string Describe(string what) { return string.IsNullOrWhiteSpace(what) ? "download" : what; }

        private static string HtmlMessage(DownloadRequest request)
        {
            return string.IsNullOrWhiteSpace(request.HtmlBodyMessage)
                ? "The server returned a web page instead of the " + Describe(request.ContentDescription) + ". The address may be wrong, or authorization may have been refused."
                : request.HtmlBodyMessage;
        }

        internal static bool LooksLikeHtml(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.TrimStart().TrimStart('\uFEFF').TrimStart();
            return t.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns at most the requested number of bytes decoded as UTF-8; an unreadable file
        /// yields an empty string, so the caller falls through to the invalid-file message.
        /// </summary>
        private static string ReadHead(string path, int bytes)
        {
            try
            {
                var head = new byte[bytes];
                using (var stream = File.OpenRead(path))
                {
                    int read = stream.Read(head, 0, bytes);
                    return Encoding.UTF8.GetString(head, 0, read);
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Failures are swallowed because this runs in a finally block, where a second exception
        /// would hide the first.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" gives two lowercase hex digits per byte, so the 32-byte SHA-256 becomes 64
            // characters.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        internal static string FormatSize(long bytes)
        {
            // Thresholds use 1024 multiples with one decimal, e.g. 1536 gives "1.5 KB" and 5242880
            // gives "5.0 MB"; below 1024 the raw count is printed.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " bytes";
        }

        /// <summary>
        /// Counts the bytes drawn from the network - the received size, before any decompression downstream, so progress over a
        /// gzip body can be measured against the transferred length.</summary>
        private sealed class CountingStream : Stream
        {
            /// <summary>
            /// Not owned: Dispose does not close it, and the outer using in DownloadAsync disposes
            /// the network stream itself.
            /// </summary>
            private readonly Stream _inner;
            public long BytesRead { get; private set; }

            public CountingStream(Stream inner) { _inner = inner; }

            /// <summary>
            /// Both the sync and async reads add to the count, so bytes are counted whichever path
            /// GZipStream uses to pull from it.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            { int n = _inner.Read(buffer, offset, count); BytesRead += n; return n; }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            { int n = await _inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false); BytesRead += n; return n; }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            /// <summary>
            /// Length and Position throw, as a forward-only, non-seekable stream must report.
            /// </summary>
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            protected override void Dispose(bool disposing) { base.Dispose(disposing); }
        }
    }
}
