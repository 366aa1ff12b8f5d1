namespace Simple.Settings
{
    using Simple.ControlLibrary;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Page-imprint settings for a job, serialized as XML elements. Several options depend on each
    /// other: legacy mode forces rotation to 0, a non-zero rotation turns annotation off, and PDF
    /// bookmarking in the job index forces legacy mode on. The Can properties are computed from
    /// these and are not saved.
    /// </summary>
    public class Imprint : SettingsBase, INotifyPropertyChanged
    {
        #region Properties

        #region ImprintEnable [bool]

        /// <summary>
        /// Setters raise this only when the stored value actually changes, so assigning the same
        /// value produces no notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _ImprintEnable = false;

        [XmlElement("IMPRINT_ENABLE")]
        public bool ImprintEnable
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintEnable;
            }
            set
            {
                if (_ImprintEnable != value)
                {
                    _ImprintEnable = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintEnable);
                }
            }
        }

        #endregion ImprintEnable [bool]

        #region ImprintText [string]

        private string _ImprintText = string.Empty;

        [XmlElement("IMPRINT_TEXT")]
        public string ImprintText
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintText;
            }
            set
            {
                if (_ImprintText != value)
                {
                    _ImprintText = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintText);
                }
            }
        }

        #endregion ImprintText [string]

        #region ImprintField [int]

        /// <summary>
        /// -1 means no index field is imprinted.
        /// </summary>
        private int _ImprintField = -1;

        [XmlElement("IMPRINT_FIELD")]
        public int ImprintField
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintField;
            }
            set
            {
                // A value above FieldCount, the zero-based position of the last used field,
                // becomes -1. With fields 0 to 2 in use, 3 becomes -1 while 2 is kept. The check
                // runs only while SettingsRoot is attached, and negative values pass unchanged.
                if (_ImprintField != value)
                {
                    // if index field is more than how many we have, set it to off
                    if (this.SettingsRoot != null && value > this.SettingsRoot.ConfigFile.Job.Index.FieldCount)
                    {
                        value = -1;
                    }
                    _ImprintField = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintField);
                }
            }
        }

        #endregion ImprintField [int]

        #region ImprintSeperator [string]

        private string _ImprintSeparator = " - ";

        [XmlElement("IMPRINT_SEPARATOR")]
        public string ImprintSeparator
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintSeparator;
            }
            set
            {
                if (_ImprintSeparator != value)
                {
                    _ImprintSeparator = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintSeparator);
                }
            }
        }

        #endregion ImprintSeperator [string]

        #region ImprintX [int]

        private int _ImprintX = 0;

        [XmlElement("IMPRINT_X")]
        public int ImprintX
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintX;
            }
            set
            {
                if (_ImprintX != value)
                {
                    _ImprintX = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintX);
                }
            }
        }

        #endregion ImprintX [int]

        #region ImprintY [int]

        private int _ImprintY = 0;

        [XmlElement("IMPRINT_Y")]
        public int ImprintY
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintY;
            }
            set
            {
                if (_ImprintY != value)
                {
                    _ImprintY = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintY);
                }
            }
        }

        #endregion ImprintY [int]

        #region ImprintFont [string]

        private string _ImprintFont = "Arial";

        [XmlElement("IMPRINT_FONT")]
        public string ImprintFont
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintFont;
            }
            set
            {
                if (_ImprintFont != value)
                {
                    _ImprintFont = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintFont);
                }
            }
        }

        #endregion ImprintFont [string]

        #region ImprintFontSize [int]

        private int _ImprintFontSize = 0;

        [XmlElement("IMPRINT_FONT_SIZE")]
        public int ImprintFontSize
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintFontSize;
            }
            set
            {
                if (_ImprintFontSize != value)
                {
                    _ImprintFontSize = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintFontSize);
                }
            }
        }

        #endregion ImprintFontSize [int]

        #region ImprintPageLength [int]

        private int _ImprintPageLength = 0;

        [XmlElement("IMPRINT_PAGE_LENGTH")]
        public int ImprintPageLength
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintPageLength;
            }
            set
            {
                if (_ImprintPageLength != value)
                {
                    _ImprintPageLength = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintPageLength);
                }
            }
        }

        #endregion ImprintPageLength [int]

        #region ImprintFilename [bool]

        private bool _ImprintFilename = false;

        [XmlElement("IMPRINT_FILENAME")]
        public bool ImprintFilename
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintFilename;
            }
            set
            {
                if (_ImprintFilename != value)
                {
                    _ImprintFilename = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintFilename);
                }
            }
        }

        #endregion ImprintFilename [bool]

        #region ImprintDate [bool]

        private bool _ImprintDate = false;

        [XmlElement("IMPRINT_DATE")]
        public bool ImprintDate
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintDate;
            }
            set
            {
                if (_ImprintDate != value)
                {
                    _ImprintDate = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintDate);
                }
            }
        }

        #endregion ImprintDate [bool]

        #region ImprintPage [bool]

        private bool _ImprintPage = false;

        [XmlElement("IMPRINT_PAGE")]
        public bool ImprintPage
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintPage;
            }
            set
            {
                if (_ImprintPage != value)
                {
                    _ImprintPage = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintPage);
                }
            }
        }

        #endregion ImprintPage [bool - If enabled page number displays]

        #region ImprintBottomRight [bool]

        private bool _ImprintBottomRight = false;

        [XmlElement("IMPRINT_BOTTOM_RIGHT")]
        public bool ImprintBottomRight
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintBottomRight;
            }
            set
            {
                if (_ImprintBottomRight != value)
                {
                    _ImprintBottomRight = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintBottomRight);
                }
            }
        }

        #endregion ImprintBottomRight [bool]

        #region ImprintFirstPage [bool]

        private bool _ImprintFirstPage = false;

        [XmlElement("IMPRINT_FIRST_PAGE")]
        public bool ImprintFirstPage
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintFirstPage;
            }
            set
            {
                if (_ImprintFirstPage != value)
                {
                    _ImprintFirstPage = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintFirstPage);
                }
            }
        }

        #endregion ImprintFirstPage [bool If enabled imprint is placed on the first page]

        #region ImprintAnnotation [bool]

        private bool _ImprintAnnotation = false;

        [XmlElement("IMPRINT_ANNOTATION")]
        public bool ImprintAnnotation
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintAnnotation;
            }
            set
            {
                if (_ImprintAnnotation != value)
                {
                    _ImprintAnnotation = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintAnnotation);
                    // CanUseOpacity depends on annotation, so bound controls must re-read it.
                    this.PropertyChanged.Notify(() => this.CanUseOpacity);
                }
            }
        }

        #endregion ImprintAnnotation [bool - imprint the new way]

        #region ImprintOpacity [int]

        private int _ImprintOpacity = 128; // 0 to 255 

        [XmlElement("IMPRINT_OPACITY")]
        public int ImprintOpacity
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintOpacity;
            }
            // Stored as given. Unlike rotation, the setter does not clamp, so the 0 to 255 range
            // relies on callers.
            set
            {
                if (_ImprintOpacity != value)
                {
                    _ImprintOpacity = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintOpacity);
                }
            }
        }

        #endregion ImprintOpacity [int]

        #region CanUseOpacity

        /// <summary>
        /// Not saved. True only when neither annotation nor QR code imprinting is on.
        /// </summary>
        [XmlIgnore]
        public bool CanUseOpacity
        {
            get
            {
                return !_ImprintAnnotation && !_ImprintQrCode;
            }
        }

        #endregion CanUseOpacity

        #region ImprintRotation [int]

        private int _ImprintRotation = 0; // -90 to 90 

        [XmlElement("IMPRINT_ROTATION")]
        public int ImprintRotation
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintRotation;
            }
            // Order matters: clamp first, then apply the legacy override, then compare. For
            // example, 120 stores 90 and -200 stores -90, and in legacy mode any value stores 0.
            // Reading ImprintLegacy here may itself switch legacy on when the job bookmarks PDFs.
            set
            {
                if (value > 90)
                {
                    value = 90;
                }
                else if (value < -90)
                {
                    value = -90;
                }

                if (this.ImprintLegacy)
                {
                    value = 0;
                }

                // The comparison uses the adjusted value, so setting 120 while 90 is already
                // stored raises nothing.
                if (_ImprintRotation != value)
                {
                    _ImprintRotation = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintRotation);
                    this.PropertyChanged.Notify(() => this.CanUseAnnotation);

                    // Annotation needs rotation 0 (see CanUseAnnotation). Going through the
                    // property rather than the field raises its notifications, including
                    // CanUseOpacity. Setting rotation back to 0 does not turn annotation back on.
                    if (_ImprintRotation != 0)
                    {
                        this.ImprintAnnotation = false;
                    }
                }
            }
        }

        #endregion ImprintRotation [int]

        #region CanUseAnnotation [bool]

        /// <summary>
        /// Not saved. True only while the stored rotation is 0.
        /// </summary>
        [XmlIgnore]
        public bool CanUseAnnotation
        {
            get
            {
                return _ImprintRotation == 0;
            }
        }

        #endregion CanUseAnnotation [bool]

        #region ImprintLegacy [bool]

        private bool _ImprintLegacy = false;

        [XmlElement("IMPRINT_LEGACY")]
        public bool ImprintLegacy
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                // Reading can flip the stored value to true when the job index has BookmarkPdf on.
                // This raises no PropertyChanged, so bound screens only see the change on their
                // next read.
                this.CheckForBookmark();
                return _ImprintLegacy;
            }
            set
            {
                if (_ImprintLegacy != value)
                {
                    _ImprintLegacy = value;
                    // Runs after the new value is stored, so clearing legacy while bookmarking is
                    // on is undone at once. The value stays true, although a change is still
                    // announced.
                    this.CheckForBookmark();
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintLegacy);
                    this.PropertyChanged.Notify(() => this.CanSetRotation);

                    // Goes through the rotation setter so that CanUseAnnotation is announced.
                    // Rotation would be forced to 0 there anyway now that legacy is on.
                    if (_ImprintLegacy)
                    {
                        this.ImprintRotation = 0;
                    }
                }
            }
        }

        #endregion ImprintLegacy [bool - imprint the old way]

        #region CanSetRotation [bool]

        [XmlIgnore]
        public bool CanSetRotation
        {
            get
            {
                // Uses the ImprintLegacy getter, not the field, so the bookmark check applies here
                // too.
                return !this.ImprintLegacy && !_ImprintQrCode;
            }
        }

        #endregion CanSetRotation [bool]

        #region private void CheckForBookmark()

        /// <summary>
        /// One-way: this only ever sets legacy on, never off, and only while SettingsRoot is
        /// attached. It writes the field directly, so no notification is raised and rotation is not
        /// reset here.
        /// </summary>
        private void CheckForBookmark()
        {
            if (!_ImprintLegacy)
            {
                if (this.SettingsRoot != null && this.SettingsRoot.ConfigFile.Job.Index.BookmarkPdf)
                {
                    _ImprintLegacy = true;
                }
            }
        }

        #endregion private void CheckForBookmark()

        #region ImprintQrCode

        private bool _ImprintQrCode = false;

        [XmlElement("IMPRINT_QRCODE")]
        public bool ImprintQrCode
        {
            // Make this property mappable to xml element "property_xyz"
            get
            {
                return _ImprintQrCode;
            }
            set
            {
                if (_ImprintQrCode != value)
                {
                    _ImprintQrCode = value;
                    // Notify if the property value is changed
                    this.PropertyChanged.Notify(() => this.ImprintQrCode);
                    // A QR code affects the text, opacity and rotation controls, so all three
                    // derived flags are announced again.
                    this.PropertyChanged.Notify(() => this.CanImprintText);
                    this.PropertyChanged.Notify(() => this.CanUseOpacity);
                    this.PropertyChanged.Notify(() => this.CanSetRotation);
                }
            }
        }

        /// <summary>
        /// Not saved. Text can be imprinted only while QR code imprinting is off.
        /// </summary>
        [XmlIgnore]
        public bool CanImprintText
        {
            get
            {
                return !_ImprintQrCode;
            }
        }

        #endregion ImprintQrCode

        #endregion Properties
    }
}
