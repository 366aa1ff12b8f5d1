/*
 * Supplies the option lists and lookups behind the settings wizard's dropdowns and checks. Most
 * methods build and return a new collection on every call, so callers can change what they get
 * without affecting later calls. Two private catalogs are built once when the type loads: one maps
 * LLM providers to models, the other maps cloud OCR providers to models. Public lookup methods are
 * the only way to read them, and each one turns a null or unknown provider into an empty list,
 * null, false, true or a fixed default rather than throwing. Template names come from disk, and
 * ODBC data source names come from the registry.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Simple.ControlLibrary;
using Simple.FileFunctions;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;

namespace Simple.Settings {

   public static class WizardCollections {

      /// <summary>
      /// Endpoint shared by every IsLocal entry in LlmModelCatalog. GetLlmModelChoices marks those
      /// entries as needing no API key.
      /// </summary>
      private const string OllamaEndpoint = "http://localhost:11434/v1/chat/completions";
      /// <summary>
      /// Endpoint for the three text-only entries that set SupportsVision to false. Its host is
      /// also listed in HostsWithoutVision, so EndpointSupportsVision returns false for this URL
      /// whatever model is chosen.
      /// </summary>
      private const string DeepSeekEndpoint = "https://api.deepseek.com/v1/chat/completions";

      /// <summary>
      /// GetBarcodeEngineTypes lowercases its argument and matches it, so each of these four names
      /// finds a type list there. For example, "DTK" becomes "dtk".
      /// </summary>
      public static List<string> GetBarcodeEngines() {
         return new List<string> { "Atalasoft", "ClearImage", "DTK", "Voting" };
      }

      public static List<string> GetBarcodeLowConfidence() {
         return new List<string> { "Use Barcode Value", "Clear Field", "Do Nothing", "BAD_READ", "0", "Custom Text" };
      }

      public static List<string> GetMinFileSizes() {
         return new List<string> { "0", "2500", "7500" };
      }

      public static List<string> GetBlankThresholds() {
         return new List<string> { "0", "0.001", "0.0025", "0.005", "0.0075", "0.01" };
      }

      public static List<int> GetImageRotate() {
         return new List<int> { 0, 90, 180, 270 };
      }

      /// <summary>
      /// A new dictionary is built on every get. The keys are the index type names and the values
      /// are their descriptions. GetIndexTypes reads only the keys, so adding an entry here also
      /// adds a type there. A Dictionary that only ever had adds usually enumerates in insertion
      /// order, but the type does not promise that.
      /// </summary>
      public static Dictionary<String, String> GetIndexTypesDescriptions {
         get {
            return new Dictionary<string, string>
            {
               {"Unused","Desc Unused"},
               {"Autofill","Desc Autofill" },
               {"Autonumber","Desc Autonumber" },
               {"Barcode","Desc Barcode" },
               {"Date","Desc Date"  },
               {"Filename","Desc Filename" },
               {"Fixed","Desc Fixed" },
               {"List","Desc List" },
               {"Numbers","Desc Numbers" },
               {"OCR","Desc OCR"  },
               {"OMR","Desc OMR"  },
               {"Template","Desc Template"  },
               {"Text","Desc Text" },
               {"Table","Desc Table" } };
         }
      }

      /// <summary>
      /// Collects bare file names, not paths: *.set files from the template folder and *.xslt files
      /// from the install folder. The two folders are searched one after the other, and the
      /// combined list is sorted once at the end. A folder that does not exist is skipped. Any
      /// exception, including one from Folders or Reg32, discards everything collected so far and
      /// returns an empty list. The same name found in both folders is kept twice, because a List
      /// does not remove duplicates.
      /// </summary>
      public static List<string> GetCustomExportTemplates() {
         List<string> TemplateList = new List<string>();
         try {
            string TemplateFolder = Folders.GetTemplateFolder();
            if (Directory.Exists(TemplateFolder)) {
               DirectoryInfo DirInfo = new DirectoryInfo(TemplateFolder);
               // The one-element array means the loop visits only the folder itself. GetFiles with
               // a pattern and no SearchOption looks only at that folder's top level, not at its
               // subfolders.
               DirectoryInfo[] DirectoryList = { DirInfo };
               foreach (DirectoryInfo Directory in DirectoryList) {
                  foreach (FileInfo File in Directory.GetFiles("*.set")) {
                     TemplateList.Add(File.Name);
                  }
               }
            }
            // The same variable is reused for the second folder, which is read from Reg32 under
            // "Install" and searched for *.xslt files.
            TemplateFolder = Reg32.GetDefaultFolder("Install");
            if (Directory.Exists(TemplateFolder)) {
               DirectoryInfo DirInfo = new DirectoryInfo(TemplateFolder);
               DirectoryInfo[] DirectoryList = { DirInfo };
               foreach (DirectoryInfo Directory in DirectoryList) {
                  foreach (FileInfo File in Directory.GetFiles("*.xslt")) {
                     TemplateList.Add(File.Name);
                  }
               }
            }
         } catch {
            // A failure in either folder makes the whole result empty, even if the first folder
            // was read successfully.
            return new List<string>();
         }
         if (TemplateList.Count > 0) {
            // Sort uses the default culture-aware string comparer, so names from the two folders
            // are interleaved alphabetically rather than grouped by folder.
            TemplateList.Sort();
         }
         return TemplateList;
      }

      public static List<string> GetIndexTypes() {
         // The list order follows the key order of GetIndexTypesDescriptions. Each call builds
         // that dictionary anew only to read its keys.
         return new List<string>(GetIndexTypesDescriptions.Keys.ToList());
      }

      /// <summary>
      /// Picks a fixed list of symbology names for an engine and wraps each name in an unselected
      /// BarcodeSelect. The match uses ToLower, which follows the current culture. Names with and
      /// without a "bar" prefix both match. For example, "BarDTK" becomes "bardtk" and gets the
      /// 23-entry DTK list. An unrecognised name falls through to default and returns an empty
      /// collection. A null name throws on ToLower before the switch runs.
      /// </summary>
      public static ObservableCollection<BarcodeSelect> GetBarcodeEngineTypes(string barcodeEngine) {
         List<string> TypeList = new List<string>();
         ObservableCollection<BarcodeSelect> TypeChoices = new ObservableCollection<BarcodeSelect>();
         switch (barcodeEngine.ToLower()) {
            // These six names share one list, including "pegasus" and "leadtools", which
            // GetBarcodeEngines does not offer.
            case "pegasus":
            case "barpegasus":
            case "barclearimage":
            case "barleadtools":
            case "clearimage":
            case "leadtools":
               // Each list ends with "Unknown or all", so that choice is last in any non-empty
               // result.
               TypeList = new List<string> { "Add 2", "Add 5", "Australian Post 4 State", "Aztec", "Datalogic 2 of 5", "BCD Matrix",
                  "Codabar", "Code 32", "Code 39", "Code 93", "Code 93 Extended", "Code 128", "DataLogic 2 of 5",
                  "DataMatrix", "EAN 8", "EAN 13", "EAN 128/UCC 128", "IATA 2 of 5", "Industry 2 of 5", "Interleaved 2 of 5",
                  "INVERT 2 of 5", "Matrix 2 of 5", "Patch Code", "PDF417", "PostNet", "QR Code", "Royal Post 4 State",
                  "UCC-128/EAN-128", "US Postal 4 State", "UPC-A", "UPC-E",  "Unknown or all" };
               break;
            case "dtk":
            case "bardtk":
               TypeList = new List<string> { "Add 2", "Add 5", "Australian Post 4 State", "Codabar", "Code 11", "Code 39", "Code 93",
                  "Code 128", "DataMatrix", "EAN 8", "EAN 13", "IntelligentMail", "Interleaved 2 of 5", "Micro QRCode",
                  "Patch Code", "PDF417", "Planet", "PostNet", "QR Code", "Royal Post 4 State", "UPC-A", "UPC-E", "Unknown or all" };
               break;
            case "atalasoft":
            case "baratalasoft":
               TypeList = new List<string> { "Add 2", "Add 5", "Australian Post 4 State", "Aztec", "BCD Matrix", "Codabar", "Code 11",
                  "Code 128", "Code 32", "Code 39", "Code 93", "Datalogic 2 of 5", "DataMatrix", "EAN 13", "EAN 8", "EAN 128/UCC 128",
                  "IATA 2 of 5", "Industry 2 of 5", "IntelligentMail", "Interleaved 2 of 5", "INVERT 2 of 5", "Matrix 2 of 5", "Micro QRCode",
                  "Patch Code", "PDF417", "Planet", "PostNet", "QR Code", "Royal Post 4 State", "RSS14", "RSSLimited", "Telepen",
                  "UPC-A", "UPC-E", "Unknown or all" };
               break;
            case "voting":
            case "barvoting":
               TypeList = new List<string> { "Add 2", "Add 5", "Australian Post 4 State", "Aztec", "Datalogic 2 of 5", "BCD Matrix",
                  "Codabar", "Code 11", "Code 32", "Code 39", "Code 93", "Code 93 Extended", "Code 128", "DataLogic 2 of 5",
                  "DataMatrix", "EAN 8", "EAN 13", "EAN 128/UCC 128", "IATA 2 of 5", "Industry 2 of 5", "IntelligentMail", "Interleaved 2 of 5",
                  "INVERT 2 of 5", "Matrix 2 of 5", "Micro QRCode", "Patch Code", "PDF417", "Planet", "PostNet", "QR Code", "Royal Post 4 State",
                  "UPC-A", "UPC-E", "Unknown or all" };
               break;
            // TypeList keeps the empty list it started with, so the loop below adds nothing.
            default:
               break;
         }
         // Each name becomes a new BarcodeSelect with IsSelected false. Returning an
         // ObservableCollection lets a bound view see choices that are added or removed later.
         foreach (string TypeName in TypeList) {
            BarcodeSelect Choice = new BarcodeSelect();
            Choice.Name = TypeName;
            Choice.IsSelected = false;
            TypeChoices.Add(Choice);
         }
         return TypeChoices;
      }

      public static List<String> GetDefaultFolders() {
         // These are placeholder tokens returned exactly as written. Nothing in this class expands
         // them to real paths.
         return new List<string> { "%CONFIGFILEFOLDER%", "%DEFAULTINPUT%", "%DEFAULTOUTPUT%", "%DEFAULTLOG%", "%DEFAULTBACKUP%",
            "%DEFAULTTEMP%", "%DEFAULTCONFIG%", "%MYDOCUMENTS%", "%MYPICTURES%", "%MYDESKTOP%",
            "%COMMONDOCUMENTS%", "%APPDATA%", "%COMMONAPPDATA%" };
      }

      public static List<String> GetPdfToImageResolutions() {
         return new List<string> { "96", "100", "150", "200", "300", "400" };
      }

      public static List<String> GetIndexFileExtensions() {
         return new List<string> { "IDX", "BIF", "LOG", "TXT", "CSV", "TSV", "XML", "JSON" };
      }

      public static List<String> GetBatchFileExtensions() {
         return new List<string> { "Default", "LOG", "TXT", "CSV", "TSV", "IDX", "AUD" };
      }

      public static List<String> GetColumnSeparators() {
         // The tab separator appears as the word TAB rather than as a tab character.
         return new List<string> { ",", "|", ";", "TAB" };
      }

      public static List<String> GetIndexLogSource() {
         // This is the same list as GetBatchLogSource plus "Output File" at the end.
         return new List<string> { "User ID", "Computer Name", "Job Name", "Job+User", "Job+User+Computer", "User+Computer", "Output File" };
      }

      public static List<String> GetBatchLogSource() {
         return new List<string> { "User ID", "Computer Name", "Job Name", "Job+User", "Job+User+Computer", "User+Computer" };
      }

      public static List<String> GetEncodingList() {
         return new List<string> { "Default", "ASCII", "UTF8", "Unicode", "BigEndian", "UTF32", "UTF7" };
      }

      public static List<String> GetPdfToImageConversions() {
         return new List<string> { "No Conversion", "Save Embedded Images", "Convert to B&W TIFF", "Convert to Color TIFF", "Convert to TIFF (Detect Color)" };
      }

      public static List<String> GetDateIntervals() {
         return new List<string> { "None", "Year", "Month", "Day", "Hour", "Time" };
      }

      public static List<String> GetImageFileTypes() {
         return new List<string> { "TIF", "JPG", "PDF", "PDF/A", "PNG", "GIF", "BMP", "JP2", "ORIGINAL" };
      }

      /// <summary>
      /// Each value is a comma-separated list of extensions with no dots. The "All Files" group
      /// uses "*" instead of an extension list. A new dictionary is built on every get.
      /// </summary>
      public static Dictionary<String, String> GetFileTypeGroups {
         get {
            return new Dictionary<string, string>
           {
              {"TIFF Images", "tif,tiff"},
              {"PDF Files", "pdf"},
              {"JPEG Images", "jpg,jpeg,jp2,jpx"},
              {"All Supported Images", "tif,tiff,pdf,jpg,jpeg,gif,bmp,png,jp2,jpx,heic,heif,webp"},
              {"Office Documents", "doc,docx,docm,xls,xlsx,xlsm,ppt,pptx,pptm,vsd,vdx,mpp"},
              {"Audio Files", "flac,m4a,mid,mp3,mpc,ogg,wav,wma"},
              {"Video Files", "avi,asf,flv,mov,m4v,mp4,mpg,mpeg,rm,swf,wmv"},
              {"Zip Archives", "zip" }, {"All Files", "*"}};
         }
      }

      public static List<String> GetFileTypeKeys {
         get {
            // Each get builds the GetFileTypeGroups dictionary only to copy its keys, so the order
            // follows that initializer's key order.
            return new List<string>(GetFileTypeGroups.Keys.ToList());
         }
      }

      public static List<String> GetExistingFiles() {
         return new List<string> { "Numbered 1-Page Files", "Append to End", "Append to Start", "Replace Existing Files" };
      }

      public static List<String> GetRotation() {
         return new List<string> { "None", "90", "180", "270" };
      }

      public static List<String> GetPagesToDisplay() {
         return new List<string> { "1", "2", "3", "4", "5", "6", "7", "8", "9" };
      }

      public static List<String> GetPagesToProcess() {
         return new List<string> { "Every Page", "First Page in Batch", "Pages with > 1 Barcode", "Odd Pages", "Even Pages" };
      }

      public static List<String> GetOcrPagesToProcess() {
         return new List<string> { "Every Page", "First File in Batch", "Pages With Barcodes", "Pages After Barcodes",
            "Pages After Blanks", "Odd Pages", "Even Pages", "Pages Without Barcodes" };
      }

      public static List<String> GetCaseFixing() {
         return new List<string> { "None", "ALL CAPS", "all lower case", "First Letter Only" };
      }

      /// <summary>
      /// These patterns use mm for month, mmm for month abbreviation and hh24:mi:ss for time. In
      /// .NET custom format strings mm means minutes, so these patterns cannot be passed unchanged
      /// to DateTime.ToString.
      /// </summary>
      public static List<String> GetDatesPattern() {
         return new List<string>
         {"yyyy-mm-dd","mm/dd/yyyy","mm-dd-yyyy","m/d/yyyy","m-d-yyyy", "m/d/yy","m-d-yy",
            "dd/mm/yyyy","dd-mm-yyyy","d/m/yyyy","d-m-yyyy", "d/m/yy","d-m-yyyy",
            "d/m/yyyy","d-m-yyyy","d/m/yy","d-m-yy", "dd-mmm-yy","dd-mmm-yyyy","yyyy-mm-dd hh24:mi:ss" };
      }

      #region "Index Collections"

      public static List<String> GetAutofill(string tableName) {
         return new List<string> { };
      }

      public static List<String> GetAutoNumber() {
         // Sample starting values showing plain, zero-padded and letter-prefixed numbering.
         return new List<string> { "1", "0001", "ABC0001" };
      }

      public static List<String> GetAutoNumberEvents() {
         return new List<string> { "Every Page", "Every Blank Page", "Barcode Field Found", "End of Each Batch", "Max Pages per File", "OMR Field Found", "OCR Field Found" };
      }

      // Box fields are for zonal OCR/Barcode/Scan Marks
      public static List<String> GetBarcode() {
         // Each entry is a pattern followed by a description in parentheses. # matches a digit, A
         // a letter, X a letter or digit, * any character and ? an optional character. A backslash
         // makes these symbols literal; in C# source "\\#" is one backslash before #. In the last
         // examples, | separates alternative patterns. For example, "###-##-####" accepts
         // 123-45-6789.
         return new List<string> { "# (Number)", "A (Letter)", "X (Letter or Number)", "* (Any Character)", "? (Optional Character)",
            "\\# \\A \\X \\* \\? (#, A, X, * or ?)", "%AWS%|Label1|Label2 (AWS/LLM Forms)", "%DATE% (Any Date)", "%DATE2% (Date 2-Digit Year)",
            "%DATE4% (Date 4-Digit Year)", "%SSN% (Social Security Number)", "%MONEY% (Amount of Money)", "%PHONEUS% (US Phone Number)",
            "%EMAIL% (E-mail Address)", "##/##/####|##/#/####|#/##/####|#/#/####", "###-##-####", "Invoice Number #????????????",
            "###,###.##|##,###.##|#,###.##|###.##|##.##|#.##" };
      }

      public static List<String> GetDate() {
         return new List<string> { "Default Date Value", "%TODAY% (Today's Date)", "%MM/DD/YYYY% (Format As MM/DD/YYYY)", "%YYYY-MM-DD% (Format as YYYY-MM-DD)" };
      }

      public static List<String> GetFixed() {
         // Each entry is a %TOKEN% followed by its description in parentheses. The comments inside
         // the initializer group the tokens by source.
         return new List<string> { "%AnyTag% (Any Valid EXIF/IPTC/XMP/TIFF Tag Name)",
            "%FIELD#% (Value of Index Field #)", "%FIELD#[Start,Length]% (Index Field # Substring)",
             "%FIELD#|EMPTY% (Substitute Value for Empty Field)",  "%FIELD#+#+-#% (Add or Subtract Numeric Fields)",
             "%CHECK#,#,#% (Group of Checkmark Fields)", "%INFILE% (Input File Name)",
             "%INFILEEXT% (Input File Type/Extension)", "%FILE#% (Input File Name Segment)",
             "%INFOLDER% (Input Folder)", "%INSUBFOLDER% (Input Subfolder)",
             "%FOLDER# (Input Subfolder Segment)", "%OUTFILE% (Output File Name when Exporting)",
             "%OCRFILE% (OCR Output File when Exporting)", "%PAGECOUNT% (Page Count in File)",
             "%FILECOUNT% (File Count in Batch)", "%DATECREATED% (File Creation Date)",
             "%DATEMODIFIED% (File Modified Date)", "%FILESIZE% (File Size in Bytes)",
             "%PDF FieldName% (Value from PDF Form Field)", "%PDFVersion% (PDF version number)", "%PDFErrors% (PDF has Errors true/false)",
             "%PDFDamaged% (PDF is Badly Damaged true/false)", "%PDFHasForm% (PDF contains a Form true/false)", "%PDFEncrypted% (PDF is Encrypted true/false)",
             "%PDFSigned% (PDF has a Digital Signature true/false)", "%PDFAFormat% (File is PDF/A format true/false)", "%PDFImage% (PDF contains only images, no text)",
             // Insert, Fixed, &| Data Sync
             "%TO% (Email To Address)", "%FROM% (Email From Address)", "%CC% (Email CC Address)",
             "%RECEIVED% (Email Received Date/Time)", "%SUBJECT% (Email Subject)", "%BODY% (Email Message Body Text)",
             "%USERID% (User Name)", "%CONFIGNAME% (Configuration File Name)", "%CONFIGPATH% (Full Path to Configuration)",
             "%BATCHID% (Current Batch ID)", "%WINUSER% (Windows Login Name)", "%COMPUTER% (Computer Name)",
             "%FILEHASH% (MD5 File Hash)", "%FILEHASHSHA% (SHA File Hash)",
             "%NOW% (Current Date/Time)", "%TODAY% (Today's Date)", "%YEAR% (Current Year)", "%MONTH% (Current Month)", "%DAY% (Current Day)",
             "%HOUR% (Hour of Batch Start)", "%MINUTE% (Minute of Batch Start)", "%SECOND% (Second of Batch Start)", "%MILLISECOND% (Milliseconds of Batch Start)",
             // TIFF Created Tags
             "%TITLE% (Title Property/Tag)", "%SUBJECT% (Subject Property/Tag)", "%AUTHOR% (Author Property/Tag)", "%KEYWORDS% (Keywords Property/Tag)",
             "%COMMENTS% (Comments Property/Tag)", "%IMAGEWIDTH% (Image Width in Pixels)", "%IMAGEHEIGHT% (Image Height in Pixels)",
             "%IMAGESIZE% (Image WidthxHeight in Pixels)", "%MEGAPIXELS% (Image Size in MegaPixels)", "%COLORDEPTH% (Color Depth in Bits)",
             "%TOKENS% (LLM Tokens Used)", "%COLORSPACE% (Color Space RGB/CMYK/etc)", "%COMPRESSION% (Compression JPEG/LZW/G4/etc)", "%PIXELFORMAT% (Color Palette and Bit Depth)",
             // EXIF Tags
             "%IMAGEDESCRIPTION% (EXIF Image Description)", "%ARTIST% (EXIF Artist)", "%COPYRIGHT% (EXIF Copyright)",
             "%DATETIME% (EXIF Date/Time)", "%EQUIPMAKE% (EXIF Equipment Maker)", "%EQUIPMODEL% (EXIF Equipment Model)",
             "%IMAGETITLE% (EXIF Image Title)", "%PAGENAME% (EXIF Page Name)", "%SOFTWAREUSED% (EXIF Software)", "%USERCOMMENT% (EXIF Comments)",
             "%INKNAMES% (EXIF Ink Names)", "%HOSTCOMPUTER% (EXIF Host Computer)", "%DOCUMENTNAME% (EXIF Document Name)",
             "%PRODUCER% (EXIF Producer)", "%CREATOR% (EXIF Creator)",
             // EXIF GPSInfo
             "%DateStamp% (GPS Date Stamp)", "%Latitude% (GPS Latitude)", "%LatitudeRef% (GPS Latitude Reference N/S)",
             "%Longitude% (GPS Longitude)", "%LongitudeRef% (GPS Longitude Reference E/W)", "%ColorSpecMethod% (JP2 Color Spec Method)",
             "%ColorSpecPrecedence% (JP2 Color Spec Precedence)", "%ColorSpecApproximation% (JP2 Color Spec Approx.)", "%MajorBrand% (JP2 Major Brand or File Extension)"};
      }

      public static List<String> GetList() {
         return new List<string> { "Unused" };
      }

      public static List<String> GetNumbers() {
         return new List<string> { "Default Numeric Value" };
      }

      public static List<String> GetOmr() {
         // According to the labels, a positive value is a pixel-count threshold and a negative
         // value extracts the region instead. The two magnitudes offered are 500 and 1000.
         return new List<string> { "500 (500 Pixel Threshold)", "1000 (1000 Pixel Threshold)", "-500 (Extract Region)", "-1000 (Extract Region)" };
      }

      public static List<String> GetUnused() {
         return new List<string> { "Unused" };
      }

      /// <summary>
      /// Builds a fixed invoice-like sample document of 25 lines, with a star-delimited line at the
      /// top and bottom. AppendLine ends every line, including the last, with Environment.NewLine.
      /// </summary>
      public static string GetSampleText() {
         StringBuilder SampleText = new StringBuilder();
         SampleText.AppendLine("*123ABC*");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("Account #: 8675048");
         SampleText.AppendLine("Name: Simon Acres");
         SampleText.AppendLine("Business: Tech Type Interfaces");
         SampleText.AppendLine("Order # 253642");
         SampleText.AppendLine("Customer Order # 37586");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("Date Ordered 11/03/2001");
         SampleText.AppendLine("Date Shipped 11/05/2001");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("Sales Person John");
         SampleText.AppendLine("Terms Net 30");
         SampleText.AppendLine("Shipping Type Ground");
         SampleText.AppendLine("Quantity 1");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("Item # 645-2645");
         SampleText.AppendLine("Description Picker Pad for Canaman 1300");
         SampleText.AppendLine("Unit Price $34.00");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("Total $34.00");
         SampleText.AppendLine("Tax: $5.00");
         SampleText.AppendLine("Total Due: $39.00");
         SampleText.AppendLine(String.Empty);
         SampleText.AppendLine("*ABC123*");
         return SampleText.ToString();
      }

      #endregion

      public static Dictionary<string, string> OcrLanguageCodes() { // Mapped to Tesseract Language Codes
         // Keys are short language codes, some with a suffix such as _old. Values use the same
         // CamelCase names as GetOcrLanguages, and many appear in both lists, but the lists
         // differ; for example, Arabic appears only here.
         return new Dictionary<string, string>
         {
            {"afr","Afrikaans"}, {"ara","Arabic"},  {"aze","AzeriCyrillic"}, {"bel","Belarusian"},
            {"ben","Bengali"}, {"bul","Bulgarian"}, {"cat","Catalan"}, {"ces","Czech"},
            {"chi_sim","ChineseSimplified"}, {"chi_tra","ChineseTraditional"}, {"chr","Cherokee"},
            {"dan","Danish"}, {"deu","German"}, {"ell","Greek"}, {"eng","English"}, {"enm","EnglishMiddle"},
            {"epo","Esperanto"}, {"est","Estonian"}, {"eus","Basque"}, {"fin","Finnish"}, {"fra","French"},
            {"frk","Frankish"}, {"frm","FrenchMiddle"}, {"glg","Galician"}, {"grc","GreekAncient"},
            {"heb","Hebrew"}, {"hin","Hindi"}, {"hrv","Croatian"}, {"hun","Hungarian"}, {"ind","Indonesian"},
            {"isl","Icelandic"}, {"ita","Italian"}, {"ita_old","ItalianOld"}, {"jpn","Japanese"},
            {"kan","Kannada"}, {"kor","Korean"}, {"lav","Latvian"}, {"lit","Lithuanian"}, {"mal","Malayalam"},
            {"mkd","Macedonian"}, {"mlt","Maltese"}, {"msa","MalayMalaysian"}, {"nld","DutchStandard"},
            {"nor","NorwegianBokmal"},
            {"pol","Polish"}, {"por","PortugueseStandard"}, {"ron","Romanian"}, {"rus","Russian"}, {"slk","Slovak"},
            {"slv","Slovenian"}, {"spa","Spanish"}, {"spa_old","SpanishOld"}, {"sqi","Albanian"},
            {"srp","SerbianLatin"}, {"swa","Swahili"}, {"swe","Swedish"},  {"tam","Tamil"}, {"tel","Telugu"},
            {"tgl","Tagalog"}, {"tha","Thai"}, {"tur","Turkish"}, {"ukr","Ukrainian"}, {"vie","Vietnamese"}
         };
      }

      public static List<String> GetOcrLanguages() {
         return new List<string> { "Abkhaz", "Adyghe", "Afrikaans", "Agul", "Albanian", "Altaic",
            "ArmenianEastern", "ArmenianGrabar", "ArmenianWestern", "Awar", "Aymara", "AzeriCyrillic", "AzeriLatin",
            "Bashkir", "Basque", "Belarusian", "Bemba", "Blackfoot", "Breton", "Bugotu", "Bulgarian", "Buryat",
            "Catalan", "Chamorro", "Chechen", "ChineseMacau", "Chukcha", "Chuvash", "Corsican", "CrimeanTatar",
            "Croatian", "Crow", "Czech", "Danish", "Dargwa", "Dungan",
            "DutchBelgian", "DutchStandard", "English", "EnglishAustralian", "EnglishBelize", "EnglishCanadian",
            "EnglishCaribbean", "EnglishIreland", "EnglishJamaica", "EnglishLaw", "EnglishMedical", "EnglishNewZealand",
            "EnglishPhilippines", "EnglishSouthAfrica", "EnglishTrinidad", "EnglishUnitedKingdom", "EnglishUnitedStates", "EnglishZimbabwe",
            "EskimoCyrillic", "EskimoLatin", "Esperanto", "Estonian", "Even", "Evenki", "Faeroese", "Fijian", "Finnish",
            "French", "FrenchBelgian", "FrenchCanadian", "FrenchLuxembourg", "FrenchMonaco", "FrenchStandard", "FrenchSwiss",
            "Frisian", "Friulian", "GaelicScottish", "Gagauz", "Galician", "Ganda", "German", "GermanAustrian",
            "GermanLaw", "GermanLiechtenstein", "GermanLuxembourg", "GermanMedical", "GermanNewSpelling", "GermanNewSpellingLaw",
            "GermanNewSpellingMedical", "GermanStandard", "GermanSwiss", "Greek", "Guarani", "Hani", "Hausa", "Hawaiian",
            "Hungarian", "Icelandic", "Ido", "Indonesian", "Ingush", "Interlingua", "Irish", "Italian", "ItalianStandard", "ItalianSwiss",
            "Kabardian", "Kalmyk", "KarachayBalkar", "Karakalpak", "Kasub", "Kawa", "Kazakh", "Khakas", "Khanty", "Kikuyu",
            "Kirgiz", "Kongo", "Koryak", "Kpelle", "Kumyk", "Kurdish", "Lak", "Lappish", "Latin", "Latvian", "LatvianGothic", "Lezgin",
            "Lithuanian", "LithuanianClassic", "Luba", "Macedonian", "Malagasy", "MalayBruneiDarussalam", "MalayMalaysian", "Malinke",
            "Maltese", "Mansi", "Maori", "Mari", "Maya", "Miao", "Minankabaw", "Mohawk", "Mongol", "Mordvin",
            "Nahuatl", "Nenets", "Nivkh", "Nogay", "NorwegianBokmal", "NorwegianNynorsk", "Null", "Nyanja", "Occidental", "Ojibway",
            "OldEnglish", "OldFrench", "OldGerman", "OldItalian", "OldSpanish", "Ossetic", "Papiamento", "PidginEnglish",
            "Polish", "PortugueseBrazilian", "PortugueseStandard", "Provencal", "Quechua", "RhaetoRomanic", "Romanian", "RomanianMoldavia",
            "Romany", "Ruanda", "Rundi", "Russian", "RussianMoldavia", "RussianOldSpelling", "Samoan", "Selkup", "SerbianCyrillic",
            "SerbianLatin", "Shona", "Sioux", "Slovak", "Slovenian", "Somali", "Sorbian", "Sotho", "Spanish",
            "SpanishArgentina", "SpanishBolivia", "SpanishChile", "SpanishColombia", "SpanishCostaRica", "SpanishDominicanRepublic",
            "SpanishEcuador", "SpanishElSalvador", "SpanishGuatemala", "SpanishHonduras", "SpanishMexican", "SpanishModernSort",
            "SpanishNicaragua", "SpanishPanama", "SpanishParaguay", "SpanishPeru", "SpanishPuertoRico", "SpanishTraditionalSort",
            "SpanishUruguay", "SpanishVenezuela", "Sunda", "Swahili", "Swazi", "Swedish", "SwedishFinland", "Tabassaran", "Tagalog",
            "Tahitian", "Tajik", "Tatar", "Tinpo", "Tongan", "Tswana", "Tun", "Turkish", "Turkmen", "Tuvin", "Udmurt", "UighurCyrillic",
            "UighurLatin", "Ukrainian", "UzbekCyrillic", "UzbekLatin", "Visayan", "Welsh", "Wolof", "Xhosa", "Yakut", "Yiddish",
            "Zapotec", "Zulu" };
      }

      public static List<String> GetDatabaseModes() {
         return new List<string> { "Disabled", "Insert New Records", "Update Existing Records",
            "Retrieve and View Records", "Match and Attach Records" };
      }

      public static List<String> GetRevLevel() {
         // "None" comes first, followed by the digits 0 through 9 as strings.
         return new List<string> { "None", "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
      }

      /// <summary>
      /// Gathers ODBC data source names from the value names under Software\ODBC\ODBC.INI\ODBC Data
      /// Sources, first in the local machine hive and then in the current user hive. A missing key
      /// at any level skips that hive. The HashSet merges names found in both hives, but its
      /// default comparer is case-sensitive, so names differing only in case are both kept.
      /// Registry.LocalMachine opens the registry view that matches the process's bitness.
      /// </summary>
      public static HashSet<string> GetDsns() {
         HashSet<string> DsnList = new HashSet<string>();
         RegistryKey DyMo = Registry.LocalMachine.OpenSubKey("Software");
         if (DyMo != null) {
            DyMo = DyMo.OpenSubKey("ODBC");
            if (DyMo != null) {
               DyMo = DyMo.OpenSubKey("ODBC.INI");
               if (DyMo != null) {
                  DyMo = DyMo.OpenSubKey("ODBC Data Sources");
                  if (DyMo != null) {
                     // The data source names are the value names of this key. The value data is
                     // not read.
                     var DataSources = DyMo.GetValueNames();
                     foreach (var Ds in DataSources) {
                        DsnList.Add(Ds);
                     }
                  }
                  // Only the key DyMo holds at this point is closed. The try/catch keeps a failure
                  // in Close, including the case where the final OpenSubKey left DyMo null, from
                  // stopping the current user lookup.
                  try {
                     DyMo.Close();
                  } catch { }
               }
            }
         }
         // The same key walk is repeated for the current user hive. Its names are added to the set
         // that already holds the machine names.
         DyMo = Registry.CurrentUser.OpenSubKey("Software");
         if (DyMo != null) {
            DyMo = DyMo.OpenSubKey("ODBC");
            if (DyMo != null) {
               DyMo = DyMo.OpenSubKey("ODBC.INI");
               if (DyMo != null) {
                  DyMo = DyMo.OpenSubKey("ODBC Data Sources");
                  if (DyMo != null) {
                     var DataSources = DyMo.GetValueNames();
                     foreach (var Ds in DataSources) {
                        DsnList.Add(Ds);
                     }
                  }
                  try {
                     DyMo.Close();
                  } catch { }
               }
            }
         }
         // HashSet enumeration order is unspecified, so callers that need a stable display order
         // must sort the result themselves.
         return DsnList;
      }

      public static List<String> GetOcrFileTypes() {
         return new List<string> { "Text (txt)", "PDF (pdf)", "Word (docx)", "Rich Text (rtf)", "Open Office (odt)",
            "Excel (xlsx)", "PowerPoint (pptx)", "ePub Zip (epub)", "FictionBook (fb2)", "HTML (htm)", "XML (xml)", "Alto XML (alto.xml)" };
      }

      /// <summary>
      /// Maps a provider key to its model entries. The first entry in each list is the default
      /// returned by GetDefaultLlmModel. Keys are matched case-sensitively. Entries that set no
      /// Endpoint leave it null, and GetModelEndpoint returns that null. One key has an empty list,
      /// so every lookup on it gives an empty list, an empty default and a null endpoint. This
      /// initializer refers only to constants; static fields are initialized in textual order, so
      /// referring to a field declared further down would see null.
      /// </summary>
      private static readonly Dictionary<string, List<LlmModelInfo>> LlmModelCatalog = new Dictionary<string, List<LlmModelInfo>>
         {
            ["Claude"] = new List<LlmModelInfo> { new LlmModelInfo { Model = "claude-sonnet-5" },
                                                  new LlmModelInfo { Model = "claude-opus-5" },
                                                  new LlmModelInfo { Model = "claude-haiku-4-5" },
                                                  new LlmModelInfo { Model = "claude-fable-5" },
                                                  new LlmModelInfo { Model = "claude-sonnet-4-5" },
                                                  new LlmModelInfo { Model = "claude-opus-4-5" } },
            ["OpenAI"] = new List<LlmModelInfo> { new LlmModelInfo { Model = "gpt-5.6-sol" },
                                                  new LlmModelInfo { Model = "gpt-5.6-terra" },
                                                  new LlmModelInfo { Model = "gpt-5.6-luna" } },
            ["Gemini"] = new List<LlmModelInfo> { new LlmModelInfo { Model = "gemini-3.7-flash" },
                                                  new LlmModelInfo { Model = "gemini-3.6-flash" },
                                                  new LlmModelInfo { Model = "gemini-3.1-pro-preview" },
                                                  new LlmModelInfo { Model = "gemini-3.5-flash-lite" } },
            ["Custom"] = new List<LlmModelInfo>
            {
               new LlmModelInfo { Model = "qwen3-vl:8b", Endpoint = OllamaEndpoint, IsLocal = true },
               new LlmModelInfo { Model = "qwen3-vl:4b", Endpoint = OllamaEndpoint, IsLocal = true },
               new LlmModelInfo { Model = "gemma3:4b", Endpoint = OllamaEndpoint, IsLocal = true },
               new LlmModelInfo { Model = "llama3.2-vision", Endpoint = OllamaEndpoint, IsLocal = true },
               new LlmModelInfo { Model = "meta-llama/llama-4-scout-17b-16e-instruct", Endpoint = "https://api.groq.com/openai/v1/chat/completions" },
               new LlmModelInfo { Model = "meta-llama/Llama-3.2-11B-Vision-Instruct-Turbo", Endpoint = "https://api.together.xyz/v1/chat/completions" },
               new LlmModelInfo { Model = "Qwen/Qwen2.5-VL-72B-Instruct", Endpoint = "https://api.together.xyz/v1/chat/completions" },
               new LlmModelInfo { Model = "accounts/fireworks/models/qwen2p5-vl-32b-instruct", Endpoint = "https://api.fireworks.ai/inference/v1/chat/completions" }
            },
            ["Perplexity"] = new List<LlmModelInfo> { new LlmModelInfo { Model = "openai/gpt-5-mini" },
                                                  new LlmModelInfo { Model = "openai/gpt-5" } },
            ["Azure"] = new List<LlmModelInfo>(),  // user supplies both the per project endpoint and the model name
            ["DeepSeek"] = new List<LlmModelInfo>
            {
               // deepseek-ocr is a local Ollama vision model built for OCR/document parsing
               new LlmModelInfo { Model = "deepseek-ocr", Endpoint = OllamaEndpoint, IsLocal = true },
               // Text only - the API has no vision support
               new LlmModelInfo { Model = "deepseek-chat", Endpoint = DeepSeekEndpoint, SupportsVision = false },
               new LlmModelInfo { Model = "deepseek-v4-pro", Endpoint = DeepSeekEndpoint, SupportsVision = false },
               new LlmModelInfo { Model = "deepseek-v4-flash", Endpoint = DeepSeekEndpoint, SupportsVision = false }
            }
         };

      /// <summary>One row in the model dropdown, Display may carry a suffix.</summary>
      public class LlmModelChoice {
         /// <summary>
         /// The bare catalog name. This is the value to store and to pass to GetModelEndpoint or
         /// ModelSupportsVision.
         /// </summary>
         public string Model { get; set; }
         /// <summary>
         /// Equals Model, or Model plus the local suffix when the entry is IsLocal.
         /// </summary>
         public string Display { get; set; }
      }

      /// <summary>Hosts that never accept image_url parts, whatever the model name is.</summary>
      private static readonly HashSet<string> HostsWithoutVision =
         new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "api.deepseek.com" };
      /// <summary>
      /// One catalog row. Only the LLM lookup methods in this class read it.
      /// </summary>
      private class LlmModelInfo {
         public string Model;
         /// <summary>
         /// Null when the entry sets no Endpoint. GetModelEndpoint then returns null, the same
         /// result it gives for an unlisted model.
         /// </summary>
         public string Endpoint;
         /// <summary>
         /// In this class, read only by GetLlmModelChoices to add the display suffix.
         /// </summary>
         public bool IsLocal;
         public bool SupportsVision = true; // text-to-text models set this false
      }

      /// <summary>
      /// Get the list of supported LLM model names for the given provider.
      /// </summary>
      public static List<String> GetLlmModels(string provider) {
         // Copies the model names for a provider in catalog order. The null check is needed
         // because Dictionary.TryGetValue throws ArgumentNullException for a null key. A null or
         // unknown provider returns an empty list.
         List<LlmModelInfo> Entries;
         if (provider == null || !LlmModelCatalog.TryGetValue(provider, out Entries)) {
            return new List<string>();
         }
         return Entries.Select(M => M.Model).ToList();
      }

      public static List<LlmModelChoice> GetLlmModelChoices(string provider) {
         List<LlmModelInfo> Entries;
         if (provider == null || !LlmModelCatalog.TryGetValue(provider, out Entries)) {
            return new List<LlmModelChoice>();
         }
         // Builds one row per entry. For example, "gemma3:4b" is local, so its Display becomes
         // "gemma3:4b (local, no API key)" while Model stays "gemma3:4b".
         return Entries.Select(M => new LlmModelChoice {
            Model = M.Model,
            Display = M.IsLocal ? M.Model + " (local, no API key)" : M.Model
         }).ToList();
      }

      /// <summary>
      /// First (preferred) model name for the given provider.
      /// </summary>
      public static string GetDefaultLlmModel(string provider) {
         // The first catalog entry is the default. A provider with an empty list, or an unknown or
         // null provider, gets String.Empty rather than null.
         List<String> Models = GetLlmModels(provider);
         return Models.Count > 0 ? Models[0] : String.Empty;
      }

      /// <summary>
      /// Return the catalog endpoint for the given provider/model pair or null
      /// when the model is not in the catalog (e.g. Azure or a Custom/Other entry).
      /// </summary>
      public static string GetModelEndpoint(string provider, string model) {
         // Scans the provider's entries with an exact, case-sensitive == comparison and returns
         // the first match's Endpoint. A null result does not show which case occurred: unknown
         // provider, unlisted model, or listed model without an endpoint.
         List<LlmModelInfo> Entries;
         if (provider == null || !LlmModelCatalog.TryGetValue(provider, out Entries)) {
            return null;
         }
         foreach (LlmModelInfo Entry in Entries) {
            if (Entry.Model == model) {
               return Entry.Endpoint;
            }
         }
         return null;
      }

      /// <summary>True when this provider/model accepts image (vision) input.</summary>
      public static bool ModelSupportsVision(string provider, string model) {
         // Only an entry that explicitly sets SupportsVision to false returns false. For example,
         // "deepseek-chat" under its own provider key gives false, but the same name under a
         // different key is not found there and gives true.
         List<LlmModelInfo> Entries;
         if (provider == null || !LlmModelCatalog.TryGetValue(provider, out Entries)) {
            return true; // unknown models are not blocked
         }
         foreach (LlmModelInfo Entry in Entries) {
            if (Entry.Model == model) {
               return Entry.SupportsVision;
            }
         }
         return true;
      }

      /// <summary>True unless the endpoint is a host known to reject image input.</summary>
      public static bool EndpointSupportsVision(string endpoint) {
         // Blank, null or unparseable endpoints count as vision-capable. A string without a
         // scheme, such as "api.deepseek.com/v1", is not an absolute URI and also returns true.
         if (string.IsNullOrWhiteSpace(endpoint)) {
            return true;
         }
         Uri Parsed;
         if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out Parsed)) {
            return true;
         }
         return !HostsWithoutVision.Contains(Parsed.Host);
      }

      /// <summary>Model and endpoint both have to accept image input.</summary>
      public static bool SupportsVision(string provider, string model, string endpoint) {
         // The endpoint check runs first and short-circuits. For example, the local "deepseek-ocr"
         // entry has a localhost host that is not in the set and keeps the default SupportsVision
         // of true, so the result is true.
         return EndpointSupportsVision(endpoint) && ModelSupportsVision(provider, model);
      }

      /// <summary>
      /// Per provider URL where the user obtains their API key.
      /// Returns null for providers that are not in the list.
      /// </summary>
      public static string GetProviderApiKeyUrl(string provider) {
         string Url;
         // Null is checked before TryGetValue, which would throw on a null key. Unknown providers
         // return null.
         if (provider == null || !ProviderApiKeyUrls.TryGetValue(provider, out Url)) {
            return null;
         }
         return Url;
      }

      /// <summary>True when the named provider accepts a skill file appended to the instructions.</summary>
      public static bool ProviderSupportsSkillFile(string provider) {
         // An exact, case-sensitive match against the two names in ProvidersWithSkillFileSupport,
         // so "claude" in lower case returns false.
         return provider != null && ProvidersWithSkillFileSupport.Contains(provider);
      }

      /// <summary>
      /// Holds the same seven keys as LlmModelCatalog, so every catalog provider gets a URL. A
      /// provider added to the catalog without an entry here makes GetProviderApiKeyUrl return
      /// null.
      /// </summary>
      private static readonly Dictionary<string, string> ProviderApiKeyUrls =
         new Dictionary<string, string> {
            ["Claude"] = "https://console.anthropic.com/settings/keys",
            ["OpenAI"] = "https://platform.openai.com/api-keys",
            ["Gemini"] = "https://aistudio.google.com/app/apikey",
            ["Perplexity"] = "https://www.perplexity.ai/settings/api",
            ["Azure"] = "https://ai.azure.com/",
            ["DeepSeek"] = "https://platform.deepseek.com/api_keys",
            ["Custom"] = "https://ollama.com/"
         };

      /// <summary>
      /// Uses the default case-sensitive comparer, unlike HostsWithoutVision.
      /// </summary>
      private static readonly HashSet<string> ProvidersWithSkillFileSupport =
         new HashSet<string> { "Claude", "Gemini" };

      // Cloud OCR providers and the models each offers. A model's Feature is what
      // the batch job requests from the API, the rest describe the result for
      // display and for saving, since not every feature comes back as plain text.
      private static readonly Dictionary<string, CloudOcrProviderInfo> CloudOcrCatalog =
         new Dictionary<string, CloudOcrProviderInfo> {
            ["AWS Textract"] = new CloudOcrProviderInfo {
               CredentialKind = CloudOcrCredentialKind.AwsProfileFiles,
               KeyUrl = "https://console.aws.amazon.com/iam/home#/security_credentials",
               Available = true, SupportsSearchablePdf = true,
               Models = {
                  new CloudOcrModelInfo { Model = "Text", Feature = CloudOcrFeature.Text, ProducesPageText = true },
                  new CloudOcrModelInfo { Model = "Text + Tables", Feature = CloudOcrFeature.TextAndTables, ProducesPageText = true, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "Forms", Feature = CloudOcrFeature.Forms },
                  new CloudOcrModelInfo { Model = "Forms + Tables", Feature = CloudOcrFeature.FormsAndTables, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "Invoice", Feature = CloudOcrFeature.Invoice, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "Queries", Feature = CloudOcrFeature.Queries, SupportsQueries = true }
               }
            },
            // Azure runs any Document Intelligence model through one call,
            // the model ID is part of the request URL rather than the JSON
            ["Azure Document Intelligence"] = new CloudOcrProviderInfo {
               CredentialKind = CloudOcrCredentialKind.EndpointAndKey,
               KeyUrl = "https://ai.azure.com/",
               Available = true,
               Models = {
                  new CloudOcrModelInfo { Model = "prebuilt-read", Feature = CloudOcrFeature.Text, ProducesPageText = true },
                  new CloudOcrModelInfo { Model = "prebuilt-layout", Feature = CloudOcrFeature.TextAndTables, ProducesPageText = true, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "prebuilt-invoice", Feature = CloudOcrFeature.Invoice, SupportsTables = true, SupportsQueries = true },
                  new CloudOcrModelInfo { Model = "prebuilt-receipt", Feature = CloudOcrFeature.Forms, SupportsQueries = true },
                  new CloudOcrModelInfo { Model = "prebuilt-idDocument", Feature = CloudOcrFeature.Forms, SupportsQueries = true },
                  new CloudOcrModelInfo { Model = "prebuilt-tax.us.w2", Feature = CloudOcrFeature.Forms, SupportsQueries = true }
               }
            },
            // Google's skills are processors bound at creation/deployment,
            // the feature is fixed by the selected Skill
            ["Google Document AI"] = new CloudOcrProviderInfo {
               CredentialKind = CloudOcrCredentialKind.ServiceAccountJson,
               KeyUrl = "https://console.cloud.google.com/iam-admin/serviceaccounts",
               Available = true,
               Models = {
                  new CloudOcrModelInfo { Model = "OCR_PROCESSOR", Feature = CloudOcrFeature.Text, ProducesPageText = true },
                  new CloudOcrModelInfo { Model = "LAYOUT_PARSER_PROCESSOR", Feature = CloudOcrFeature.TextAndTables, ProducesPageText = true, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "FORM_PARSER_PROCESSOR", Feature = CloudOcrFeature.FormsAndTables, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "INVOICE_PROCESSOR", Feature = CloudOcrFeature.Invoice, SupportsTables = true },
                  new CloudOcrModelInfo { Model = "CUSTOM_EXTRACTION_PROCESSOR", Feature = CloudOcrFeature.Forms }
               }
            }
         };

      /// <summary>
      /// Engine names for the OCR engine dropdown, in display order.
      /// </summary>
      public static List<string> GetOcrEngines() {
         return new List<string> { "Standard", "Professional", "SimpleOCR", "Cloud OCR", "Hybrid LLM" };
      }

      /// <summary>Model names offered by a cloud OCR provider, empty for unknown providers.</summary>
      public static List<string> GetCloudOcrModels(string provider) {
         // Lists every model of a known provider in catalog order, including Forms and Invoice
         // models that GetCloudOcrTextModels leaves out.
         CloudOcrProviderInfo Provider = FindCloudOcrProvider(provider);
         return Provider != null ? Provider.Models.Select(M => M.Model).ToList() : new List<string>();
      }

      /// <summary>
      /// The shared entry point for every cloud OCR lookup. It checks for null before TryGetValue,
      /// which would throw on a null key, and matches provider names case-sensitively.
      /// </summary>
      private static CloudOcrProviderInfo FindCloudOcrProvider(string provider) {
         CloudOcrProviderInfo Info;
         return provider != null && CloudOcrCatalog.TryGetValue(provider, out Info) ? Info : null;
      }

      /// <summary>
      /// Plain text models for a provider, everything an OCR field can use.
      /// Invoice needs a field mapping step first, Forms are key/value pairs,
      /// so those two are managed from their own fields.
      /// </summary>
      public static List<string> GetCloudOcrTextModels(string provider) {
         // Keeps only models with ProducesPageText set. In the catalog as written, each provider
         // yields two: its plain text model and its text-and-tables model.
         CloudOcrProviderInfo Provider = FindCloudOcrProvider(provider);
         return Provider != null
            ? Provider.Models.Where(M => M.ProducesPageText).Select(M => M.Model).ToList()
            : new List<string>();
      }

      /// <summary>
      /// Returns null rather than a default feature when the provider or model is unknown, so
      /// callers can tell "not found" from a real value. default(CloudOcrFeature?) is null, not the
      /// enum's zero value.
      /// </summary>
      public static CloudOcrFeature? GetCloudOcrModelFeature(string provider, string model) {
         CloudOcrModelInfo Info = FindCloudOcrModel(provider, model);
         return Info != null ? Info.Feature : default(CloudOcrFeature?);
      }

      public static bool CloudOcrModelSupportsTables(string provider, string model) {
         // False for an unknown provider or model, and for any entry that does not set
         // SupportsTables.
         CloudOcrModelInfo Info = FindCloudOcrModel(provider, model);
         return Info != null && Info.SupportsTables;
      }

      /// <summary>True when the provider can write a searchable PDF in its own API call.</summary>
      public static bool CloudOcrProviderSupportsPdf(string provider) {
         // This is a provider-level flag, not a per-model one. Providers that do not set
         // SupportsSearchablePdf keep the default false.
         CloudOcrProviderInfo Provider = FindCloudOcrProvider(provider);
         return Provider != null && Provider.SupportsSearchablePdf;
      }

      public static bool CloudOcrModelSupportsQueries(string provider, string model) {
         // False when the model is not found, so an unknown model never offers queries.
         CloudOcrModelInfo Info = FindCloudOcrModel(provider, model);
         return Info != null && Info.SupportsQueries;
      }

      /// <summary>
      /// Scans the provider's models for the first exact, case-sensitive name match. Model names
      /// are unique only within one provider, so the same name could mean different entries under
      /// different providers.
      /// </summary>
      private static CloudOcrModelInfo FindCloudOcrModel(string provider, string model) {
         CloudOcrProviderInfo Provider = FindCloudOcrProvider(provider);
         if (Provider != null) {
            foreach (CloudOcrModelInfo Info in Provider.Models) {
               if (Info.Model == model) {
                  return Info;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// One model row in CloudOcrCatalog. It is read only by the Find and Supports lookups in this
      /// class.
      /// </summary>
      private class CloudOcrModelInfo {
         public string Model;
         public CloudOcrFeature Feature;
         /// <summary>
         /// GetCloudOcrTextModels filters on this flag.
         /// </summary>
         public bool ProducesPageText;
         public bool SupportsTables;
         public bool SupportsQueries;
      }

      /// <summary>
      /// One provider row in CloudOcrCatalog. Its flags gate the provider-level lookups below.
      /// </summary>
      private class CloudOcrProviderInfo {
         /// <summary>
         /// GetCloudOcrCredentialKind falls back to EndpointAndKey when the provider is unknown.
         /// </summary>
         public CloudOcrCredentialKind CredentialKind;
         public string KeyUrl;
         /// <summary>
         /// GetCloudOcrProviders and IsCloudOcrProviderAvailable filter on this flag. All three
         /// catalog providers currently set it.
         /// </summary>
         public bool Available;
         public bool SupportsSearchablePdf; // API can return a searchable PDF itself
         /// <summary>
         /// The list must exist before the catalog runs. The catalog's nested Models = { ... }
         /// initializer calls Add on this list instead of assigning a new one, so without it
         /// construction would throw NullReferenceException.
         /// </summary>
         public List<CloudOcrModelInfo> Models = new List<CloudOcrModelInfo>();
      }

      /// <summary>Providers that currently have an implementation behind them.</summary>
      public static List<string> GetCloudOcrProviders() {
         // Keeps the names of providers marked Available, in dictionary enumeration order.
         return CloudOcrCatalog.Where(P => P.Value.Available).Select(P => P.Key).ToList();
      }

      public static bool IsCloudOcrProviderAvailable(string provider) {
         // False for an unknown or null provider as well as for a provider that is not marked
         // Available.
         CloudOcrProviderInfo Info = FindCloudOcrProvider(provider);
         return Info != null && Info.Available;
      }

      public static CloudOcrCredentialKind GetCloudOcrCredentialKind(string provider) {
         // An unknown provider gets EndpointAndKey, so the return value alone cannot distinguish
         // an unknown provider from one that really uses endpoint-and-key credentials.
         CloudOcrProviderInfo Info = FindCloudOcrProvider(provider);
         return Info != null ? Info.CredentialKind : CloudOcrCredentialKind.EndpointAndKey;
      }

      public static string GetCloudOcrKeyUrl(string provider) {
         // Null for an unknown provider. Any known provider returns its stored KeyUrl.
         CloudOcrProviderInfo Info = FindCloudOcrProvider(provider);
         return Info != null ? Info.KeyUrl : null;
      }

      /// <summary>Field names that actually hold output, for the include file fields lists.</summary>
      public static List<string> GetFieldSelectList(ObservableCollection<IndexField> FieldList) {
         // Keeps the names of fields whose Type string is not exactly "Unused". The comparison is
         // ordinal and case-sensitive against FieldType.Unused.ToString(), so a Type of "unused"
         // is kept. A null FieldList returns an empty list, and the output keeps the collection's
         // order.
         List<String> OutputList = new List<String>();
         if (FieldList != null) {
            foreach (IndexField Field in FieldList) {
               if (Field.Type != Simple.Settings.FieldType.Unused.ToString()) {
                  OutputList.Add(Field.Name);
               }
            }
         }
         return OutputList;
      }

   }
}
