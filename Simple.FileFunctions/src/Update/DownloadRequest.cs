using System;

namespace Simple.FileFunctions.Update
{
    /// <summary>What <see cref="FileDownloader.DownloadAsync"/> fetches, where it puts it and how the result is checked.</summary>
    public sealed class DownloadRequest
    {
        /// <summary>The address to fetch.</summary>
        public string Url { get; set; }

        /// <summary>Where the verified file is put; it is written beside it first.</summary>
        public string DestinationPath { get; set; }

        /// <summary>The body is gzip-compressed and is unzipped as it is written.</summary>
        public bool Gunzip { get; set; }

        /// <summary>The exact size of the file; 0 or less checks no size.</summary>
        public long ExpectedSizeBytes { get; set; }

        /// <summary>The bytes the file must start with, e.g. "PK" for a zip; null checks none.</summary>
        public byte[] ExpectedMagic { get; set; }

        /// <summary>The SHA-256 of the file in hex; empty checks none.</summary>
        public string ExpectedSha256 { get; set; }

        /// <summary>How the file is named in messages, e.g. "update package".</summary>
        public string ContentDescription { get; set; }

        /// <summary>The message when the server answers with a web page; empty gives the general one.</summary>
        public string HtmlBodyMessage { get; set; }

        /// <summary>Words a refused request (status code, reason phrase); null or an empty answer gives the general message.</summary>
        public Func<int, string, string> DescribeHttpError { get; set; }
    }
}
