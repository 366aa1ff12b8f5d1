// Stand-in for Amazon Textract's client (the AWSSDK.Textract package is not served): the members
// the Cloud OCR settings dialog calls. Plain: no Textract service is reached, so every call fails as
// a service that can't be used from here.
using System;
using System.IO;
using Amazon;
using Amazon.Runtime;
using Amazon.Textract.Model;

namespace Amazon.Textract
{
    /// <summary>An error Textract answered with.</summary>
    public class AmazonTextractException : AmazonServiceException
    {
        public AmazonTextractException(string message)
            : base(message)
        {
        }
    }

    public class AmazonTextractClient : IDisposable
    {
        private readonly RegionEndpoint _region;

        public AmazonTextractClient(AWSCredentials credentials, RegionEndpoint region)
        {
            if (credentials == null) throw new ArgumentNullException("credentials");
            _region = region;
        }

        /// <summary>Detects the text of a document; here it always fails (no service).</summary>
        public DetectDocumentTextResponse DetectDocumentText(DetectDocumentTextRequest request)
        {
            if (request == null || request.Document == null) throw new ArgumentNullException("request");
            throw new AmazonTextractException("Amazon Textract is not available in this build (region " + (_region == null ? "none" : _region.SystemName) + ").") { ErrorCode = "ServiceUnavailable" };
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.Textract.Model
{
    /// <summary>The account may not call Textract.</summary>
    public class AccessDeniedException : AmazonTextractException
    {
        public AccessDeniedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>A document given inline.</summary>
    public class Document
    {
        public MemoryStream Bytes { get; set; }
    }

    public class DetectDocumentTextRequest
    {
        public Document Document { get; set; }
    }

    public class DetectDocumentTextResponse
    {
    }
}
