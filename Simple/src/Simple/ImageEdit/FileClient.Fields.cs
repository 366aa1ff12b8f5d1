using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Atalasoft.Imaging.Codec;
using Perceptive.DocumentFilters;
using Simple.ControlLibrary.Controls;
using Simple.FileEditor;

namespace Simple.ImageEdit
{
    /// <summary>
    /// The state the other pieces of FileClient share: encoders, the PDF decoder, conversion and
    /// form caches, the text-extraction engines and the OCR helper channels.
    /// </summary>
    public partial class FileClient : FileBase
    {
        #region Conversion and PDF state

        /// <summary>
        /// The PDF decoder every reader uses: an AdvancedPdfDecoder registered once in place of the
        /// plain one, whose page height SetPDFAdjustedHeight sets.
        /// </summary>
        private readonly AdvancedPdfDecoder _pdfd = RegisteredPdfDecoder();
        private static readonly object _pdfdLock = new object();
        private int PDFAdjustedHeight;
        private string _PDFProblems = string.Empty;
        /// <summary>File names (lower case) MoveBadImages never moves.</summary>
        private readonly List<string> _IgnoreFiles = new List<string> { "thumbs.db", "desktop.ini" };
        private readonly PdfEncoder _encPDF = new PdfEncoder();
        private readonly TiffEncoder _encTIFF = new TiffEncoder();
        private HtmlToPdfHost _host;
        private ControlLibrary.EML.EmailToPdf _eml;
        private string curPdfFormFile;
        private Dictionary<string, string> FieldValues = new Dictionary<string, string>();

        private static AdvancedPdfDecoder RegisteredPdfDecoder()
        {
            lock (_pdfdLock)
            {
                AdvancedPdfDecoder decoder = RegisteredDecoders.GetDecoderFromType(typeof(AdvancedPdfDecoder)) as AdvancedPdfDecoder;
                if (decoder == null)
                {
                    decoder = new AdvancedPdfDecoder();
                    RegisteredDecoders.Decoders.Add(decoder);
                }
                return decoder;
            }
        }

        #endregion

        #region Text extraction

        /// <summary>The office and text types whose text is read through Document Filters or docs2text.</summary>
        public string TypeExtractableText = "doc,docx,xls,xlsx,ppt,pptx,rtf,txt,htm,html,xml,msg,eml,odt,ods,odp";
        private DocumentFilters _documentFilters;
        private bool _documentFiltersChecked;
        private readonly object _documentFiltersLock = new object();
        /// <summary>The COM class that reads the text of office documents.</summary>
        private const string Docs2TextProgId = "Docs2Text.Extractor";
        private static Type _docs2Text;
        private static bool _docs2TextChecked;
        private static readonly object _docs2TextLock = new object();
        /// <summary>A glyph at least this share of the line's thickness counts as full size (see IsFullSize).</summary>
        private const float SmallGlyphFraction = 0.5f;

        #endregion

        #region OCR helpers

        private readonly object _startOcrLock = new object();
        private int _pidFullPage;
        private int _pidRotate;
        private int _pidZones;
        private int _pidFineReaderLlm;
        private NamedPipeServerStream _pipeFullPageServer;
        private StreamWriter _pipeFullPageWriter;
        private NamedPipeServerStream _pipeRotateServer;
        private StreamWriter _pipeRotateWriter;
        private NamedPipeServerStream _pipeZonesServer;
        private StreamWriter _pipeZonesWriter;
        private NamedPipeServerStream _pipeFineReaderLlmServer;
        private StreamWriter _pipeFineReaderLlmWriter;
        /// <summary>The lines that tell a waiting OCR helper to start on its files and to quit.</summary>
        private const string _msgStart = "START";
        private const string _msgStop = "STOP";
        /// <summary>The user settings the OCR helpers read: the hourly token, the log file and the log level.</summary>
        private const string _keyReg = "OCRToken";
        private const string _keyLog = "OCRLogFile";
        private const string _keyLogLevel = "OCRLogLevel";
        /// <summary>Milliseconds per page FineReader is given to write its searchable PDF.</summary>
        public int FineReaderPreOcrTimeout = 60000;

        #endregion
    }
}
