/*
 * Holds the scan-related user settings as properties serialized by XmlSerializer under upper-case
 * element names. Most of them raise PropertyChanged through the Notify extension only when the
 * value actually changes. EnableIsis and EnableTwain share one backing field, and ScanWindows is
 * stored through ScanWindowsXML with an offset of one. Defaults come from the field initializers,
 * so a file missing an element leaves that default in place.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Xml.Serialization;
namespace Simple.Settings;

public class Scan : SettingsBase, INotifyPropertyChanged
{
    /// <summary>
    /// Raised only through the Notify extension, which is given a lambda naming the changed
    /// property.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    #region Private Fields

    private bool _ManualDuplex;

    /// <summary>
    /// Element names are fixed by XmlElement, so renaming the C# property does not change the saved
    /// file.
    /// </summary>
    [XmlElement("MANUAL_DUPLEX")]
    public bool ManualDuplex
    {
        get => this._ManualDuplex;
        set
        {
            // The equality check means assigning the current value raises no event; the same
            // pattern repeats in the properties below.
            if (this._ManualDuplex != value)
            {
                this._ManualDuplex = value;
                PropertyChanged.Notify(() => ManualDuplex);
            }
        }
    }

    /// <summary>
    /// ShowSettings and ShowPrompt default to true; every other bool setting in this class defaults
    /// to false.
    /// </summary>
    private bool _ShowSettings = true;

    [XmlElement("SHOW_SETTINGS")]
    public bool ShowSettings
    {
        get => this._ShowSettings;
        set
        {
            if (this._ShowSettings != value)
            {
                this._ShowSettings = value;
                PropertyChanged.Notify(() => ShowSettings);
            }
        }
    }

    private bool _ShowPrompt = true;

    [XmlElement("SHOW_PROMPT")]
    public bool ShowPrompt
    {
        get => this._ShowPrompt;
        set
        {
            if (this._ShowPrompt != value)
            {
                this._ShowPrompt = value;
                PropertyChanged.Notify(() => ShowPrompt);
            }
        }
    }

    private bool _ScanDisplay = false;

    [XmlElement("SCAN_DISPLAY")]
    public bool ScanDisplay
    {
        get => this._ScanDisplay;
        // The setter discards what it is given, so a SCAN_DISPLAY value read from a file is
        // ignored and the property always reads false; the element is still written on save.
        set
        {
        } // deprecated 2025.05.26

    }

    private bool _ScanCompress = false;

    [XmlElement("SCAN_COMPRESS")]
    public bool ScanCompress
    {
        get => this._ScanCompress;
        set
        {
            if (this._ScanCompress != value)
            {
                this._ScanCompress = value;
                PropertyChanged.Notify(() => ScanCompress);
            }
        }
    }

    private bool _ScanResample = false;

    [XmlElement("SCAN_RESAMPLE")]
    public bool ScanResample
    {
        get => this._ScanResample;
        set
        {
            if (this._ScanResample != value)
            {
                this._ScanResample = value;
                PropertyChanged.Notify(() => ScanResample);
            }
        }
    }

    private bool _ScanProcess = false;

    [XmlElement("SCAN_PROCESS")]
    public bool ScanProcess
    {
        get => this._ScanProcess;
        set
        {
            if (this._ScanProcess != value)
            {
                this._ScanProcess = value;
                PropertyChanged.Notify(() => ScanProcess);
            }
        }
    }

    /// <summary>
    /// This one field backs both EnableIsis and EnableTwain, so exactly one of the two is true at
    /// any time, and only ENABLE_ISIS is written to the file.
    /// </summary>
    private bool _EnableIsis = false;

    [XmlElement("ENABLE_ISIS")]
    public bool EnableIsis
    {
        get => this._EnableIsis;
        set
        {
            if (this._EnableIsis != value)
            {
                this._EnableIsis = value;
                PropertyChanged.Notify(() => EnableIsis);
                // EnableTwain is derived from the same field, so its listeners are told too.
                PropertyChanged.Notify(() => EnableTwain);
            }
        }
    }

    [XmlIgnore]
    public bool EnableTwain
    {
        get => !this._EnableIsis;
        set
        {
            // Equal values here mean the requested TWAIN state differs from the current one:
            // EnableTwain = true while _EnableIsis is true sets _EnableIsis to false. Both
            // properties are then notified.
            if (this._EnableIsis == value)
            {
                this._EnableIsis = !value;
                PropertyChanged.Notify(() => EnableTwain);
                PropertyChanged.Notify(() => EnableIsis);
            }
        }
    }

    private bool _MagazineScan = false;

    [XmlElement("MAGAZINE_SCAN")]
    public bool MagazineScan
    {
        get => this._MagazineScan;
        set
        {
            if (this._MagazineScan != value)
            {
                this._MagazineScan = value;
                PropertyChanged.Notify(() => MagazineScan);
            }
        }
    }

    private bool _SplitHorizontal = false;

    [XmlElement("SPLIT_HORIZONTAL")]
    public bool SplitHorizontal
    {
        get => this._SplitHorizontal;
        set
        {
            if (this._SplitHorizontal != value)
            {
                this._SplitHorizontal = value;
                PropertyChanged.Notify(() => SplitHorizontal);
            }
        }
    }

    private bool _SplitVertical = false;

    [XmlElement("SPLIT_VERTICAL")]
    public bool SplitVertical
    {
        get => this._SplitVertical;
        set
        {
            if (this._SplitVertical != value)
            {
                this._SplitVertical = value;
                PropertyChanged.Notify(() => SplitVertical);
            }
        }
    }


    private int _ScanWindows = 3;

    /// <summary>
    /// Not serialized itself; ScanWindowsXML below carries it to and from the file.
    /// </summary>
    [XmlIgnore]
    public int ScanWindows
    {
        get => this._ScanWindows;
        set
        {
            // Negative values are ignored and leave the current count, so setting -1 keeps 3.
            if ((this._ScanWindows != value) && (value >= 0))
            {
                this._ScanWindows = value;
                PropertyChanged.Notify(() => ScanWindows);
            }
        }
    }

    [XmlElement("SCAN_WINDOWS")]
    public int ScanWindowsXML
    {
        // The file value is the in-memory value plus one: the default 3 is written as 4, and
        // reading 4 sets 3.
        get => this._ScanWindows + 1;
        // Writes the field directly, with no range check and no change event, so a stored 0 loads
        // as -1.
        set => this._ScanWindows = (value - 1);
    } // XML value is one higher than
      // real value - don't ask

    private bool _DisableColor = false;

    [XmlElement("DISABLE_COLOR")]
    public bool DisableColor
    {
        get => this._DisableColor;
        set
        {
            if (this._DisableColor != value)
            {
                this._DisableColor = value;
                PropertyChanged.Notify(() => DisableColor);
            }
        }
    }

    /// <summary>
    /// Any int is accepted; this class clamps it to no range.
    /// </summary>
    private int _JpegQuality = 90;

    [XmlElement("JPEG_QUALITY")]
    public int JpegQuality
    {
        get => this._JpegQuality;
        set
        {
            if (this._JpegQuality != value)
            {
                this._JpegQuality = value;
                PropertyChanged.Notify(() => JpegQuality);
            }
        }
    }

    private bool _ConvertJpeg7 = false;

    [XmlElement("CONVERT_JPEG7")]
    public bool ConvertJpeg7
    {
        get => this._ConvertJpeg7;
        set
        {
            if (this._ConvertJpeg7 != value)
            {
                this._ConvertJpeg7 = value;
                PropertyChanged.Notify(() => ConvertJpeg7);
            }
        }
    }

    private int _BwCompression = 1;

    [XmlElement("BW_COMPRESSION")]
    public int BwCompression
    {
        get => this._BwCompression;
        set
        {
            if (this._BwCompression != value)
            {
                this._BwCompression = value;
                PropertyChanged.Notify(() => BwCompression);
            }
        }
    }

    private int _ColorCompression = 3; // JPEG

    [XmlElement("COLOR_COMPRESSION")]
    public int ColorCompression
    {
        get => this._ColorCompression;
        set
        {
            if (this._ColorCompression != value)
            {
                this._ColorCompression = value;
                PropertyChanged.Notify(() => ColorCompression);
            }
        }
    }

    private bool _EnableMRC = false;

    [XmlElement("ENABLE_MRC")]
    public bool EnableMRC
    {
        get => this._EnableMRC;
        set
        {
            if (this._EnableMRC != value)
            {
                this._EnableMRC = value;
                PropertyChanged.Notify(() => EnableMRC);
            }
        }
    }

    #endregion Public Properties
}
