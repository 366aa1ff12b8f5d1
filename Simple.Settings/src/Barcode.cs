/*
 * Holds the barcode-reading settings that XmlSerializer writes and reads, and raises
 * PropertyChanged when they change. BarcodePages and BarcodeEngine are stored as integers and read
 * as the BarcodeIntervals and BarcodeEngines enums. ShouldReadPage uses BarcodePages to pick which
 * pages are scanned, and BarcodeEngineNew maps the stored engine to a compact index and back.
 * Changing the engine informs SettingsRoot of the current barcode type, and BarcodeExact reads its
 * value from the job's search settings.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;




namespace Simple.Settings {
    public class Barcode : SettingsBase, INotifyPropertyChanged {
        private string _BarcodeType = "";
        /// <summary>
        /// Default action for unreadable barcodes, used until the XML supplies another value.
        /// </summary>
        private string _BadBarcodes = "Use Barcode Value";
        /// <summary>
        /// Default confidence of 25 applies until a setting replaces it.
        /// </summary>
        private int _BarcodeConfidence = 25;
        private bool _BarcodeDelete;
        
        /// <summary>
        /// Interpreted as a BarcodeIntervals value by ShouldReadPage; 0 is the starting value.
        /// </summary>
        private int _BarcodePages;
        /// <summary>
        /// Interpreted as a BarcodeEngines value by BarcodeEngineNew.
        /// </summary>
        private int _BarcodeEngine;
        private bool _BarcodeChecksum;
        private bool _BarcodeChecksumDelete;
        /// <summary>
        /// Enhanced reading and character replacement both default to on, unlike the other flags.
        /// </summary>
        private bool _BarcodeEnhanced = true;
        private bool _BarcodeReplaceChars = true;
        private int _BarcodeTBR;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Decides from the BarcodePages interval whether a given page should be scanned. Page
        /// numbers are 1-based.
        /// </summary>
        public bool ShouldReadPage(int pageNumber, bool singlePageDocuments = false) {
            // Zero or negative page numbers are treated as page 1, so page 0 counts as odd and as
            // the first page.
            if ((pageNumber <= 0)) {
                pageNumber = 1;
            }

            switch (((BarcodeIntervals)BarcodePages)) {
                case BarcodeIntervals.BARFirst:
                    // When every document has one page, each page is a first page, so all pages
                    // pass. Otherwise only page 1 passes.
                    return (singlePageDocuments || (pageNumber == 1));
                case BarcodeIntervals.BAROdd:
                    // Example: page 3 gives 3 % 2 == 1, so it is read; page 4 is not.
                    return ((pageNumber % 2) == 1);
                case BarcodeIntervals.BAREven:
                    return ((pageNumber % 2) == 0);
                // Any interval value not listed, including values outside the enum, means every
                // page is read.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Raises a change for BarcodeType without changing it, so listeners re-read the current
        /// type.
        /// </summary>
        public void Notify() {
            PropertyChanged.Notify(() => BarcodeType);
        }

        [XmlElement("BARCODE_TYPE")]
        public string BarcodeType {
            get {
                return _BarcodeType;
            }
            set {
                if ((_BarcodeType != value)) {
                    // The null-or-empty check keeps Replace from being called on null. Both Code
                    // 39 variant names are stored as plain "Code 39".
                    if (!string.IsNullOrEmpty(value)) {
                        value = value.Replace("Code 39 (3 of 9)", "Code 39");
                        value = value.Replace("Code 39 Extended", "Code 39");
                    }
                    
                    // The equality check is made before normalizing. Setting "Code 39 Extended"
                    // while "Code 39" is stored therefore still assigns the same text and raises a
                    // notification.
                    _BarcodeType = value;
                    PropertyChanged.Notify(() => BarcodeType);
                }
            }
        }

        [XmlElement("BARCODE_DELETE")]
        public bool BarcodeDelete {
            get {
                return _BarcodeDelete;
            }

            set {
                if ((_BarcodeDelete != value)) {
                    _BarcodeDelete = value;
                    PropertyChanged.Notify(() => BarcodeDelete);
                }
            }
        }

        [XmlElement("BARCODE_PAGES")]
        public int BarcodePages {
            get {
                return _BarcodePages;
            }
            set {
                if ((_BarcodePages != value)) {
                    _BarcodePages = value;
                    PropertyChanged.Notify(() => BarcodePages);
                }
            }
        }

        [XmlElement("BAD_BARCODES")]
        public string BadBarcodes {
            get {
                return _BadBarcodes;
            }
            set {
                if ((_BadBarcodes != value)) {
                    _BadBarcodes = value;
                    PropertyChanged.Notify(() => BadBarcodes);
                }
            }
        }

        [XmlElement("BARCODE_CONFIDENCE")]
        public int BarcodeConfidence {
            get {
                return _BarcodeConfidence;
            }
            set {
                if ((_BarcodeConfidence != value)) {
                    _BarcodeConfidence = value;
                    PropertyChanged.Notify(() => BarcodeConfidence);
                }
            }
        }

        [XmlElement("BARCODE_ENGINE")]
        public int BarcodeEngine {
            get {
                return _BarcodeEngine;
            }
            set {
                if ((_BarcodeEngine != value)) {
                    _BarcodeEngine = value;
                    // The root is told the current BarcodeType after the engine field has changed
                    // and before listeners are notified. Nothing happens without a root.
                    if (SettingsRoot != null)
                        SettingsRoot.BarcodeSetSelected(BarcodeType);
                    PropertyChanged.Notify(() => BarcodeEngine);
                }
            }
        }

        [XmlIgnore]
        public int BarcodeEngineNew {
            get {
                // Maps the stored engine to a compact index that is not serialized. Several
                // engines share an index, so the index does not identify a single engine.
                switch (((BarcodeEngines)_BarcodeEngine)) {
                    case BarcodeEngines.BARAtalasoft:
                        return 0;
                    case BarcodeEngines.BARClearImage:
                        return 1;
                    case BarcodeEngines.BARPegasus:
                    // Pegasus and DTK both map to 2, and LeadTools and Voting both map to 3.
                    case BarcodeEngines.BARDTK:
                        return 2;
                    case BarcodeEngines.BARLeadTools:
                    case BarcodeEngines.BARVoting:
                        return 3;
                    // Any stored value not listed also reads as 2.
                    default:
                        return 2;
                }
            }
            set {
                // The setter writes raw numbers into BarcodeEngine, so it runs that setter's root
                // call and notification whenever the number changes.
                switch (value) {
                    case 0:
                        BarcodeEngine = 3;
                        break;
                    case 1:
                        BarcodeEngine = 4;
                        break;
                    case 2:
                        BarcodeEngine = 1;
                        break;
                    case 3:
                        BarcodeEngine = 2;
                        break;
                    // Inputs 3 and 4 both store 2.
                    case 4:
                        BarcodeEngine = 2;
                        break;
                    // Any other input, for example 7 or -1, stores 1, the same as input 2.
                    default:
                        BarcodeEngine = 1;
                        break;
                }
            }
        }

        [XmlElement("BARCODE_CHECKSUM")]
        public bool BarcodeChecksum {
            get {
                return _BarcodeChecksum;
            }

            set {
                if ((_BarcodeChecksum != value)) {
                    _BarcodeChecksum = value;
                    PropertyChanged.Notify(() => BarcodeChecksum);
                }
            }
        }

        [XmlElement("BARCODE_CHECKSUM_DELETE")]
        public bool BarcodeChecksumDelete {
            get {
                return _BarcodeChecksumDelete;
            }

            set {
                if ((_BarcodeChecksumDelete != value)) {
                    _BarcodeChecksumDelete = value;
                    PropertyChanged.Notify(() => BarcodeChecksumDelete);
                }
            }
        }

        [XmlElement("BARCODE_ENHANCED")]
        public bool BarcodeEnhanced {
            get {
                return _BarcodeEnhanced;
            }

            set {
                if ((_BarcodeEnhanced != value)) {
                    _BarcodeEnhanced = value;
                    PropertyChanged.Notify(() => BarcodeEnhanced);
                }
            }
        }

        [XmlElement("BARCODE_REPLACE_CHARS")]
        public bool BarcodeReplaceChars {
            get {
                return _BarcodeReplaceChars;
            }

            set {
                // Assigns without an equality check and without raising PropertyChanged.
                _BarcodeReplaceChars = value;
            }
        }

        [XmlElement("BARCODE_TBR")]
        public int BarcodeTBR {
            get {
                return _BarcodeTBR;
            }
            set {
                if ((_BarcodeTBR != value)) {
                    _BarcodeTBR = value;
                    PropertyChanged.Notify(() => BarcodeTBR);
                }
            }
        }
        [XmlIgnore]
        public bool BarcodeExact {
            // Read-only and not serialized. It is false when no SettingsRoot is attached;
            // otherwise it returns the job's search setting.
            get { return (SettingsRoot != null && SettingsRoot.ConfigFile.Job.Search.BarcodeExact); }
        }
    }
}
