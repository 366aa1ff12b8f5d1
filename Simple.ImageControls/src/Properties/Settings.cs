/*
 * Holds the viewer's per-user settings behind one shared instance, Default. Each property reads
 * and writes a value that ApplicationSettingsBase keeps under a key equal to the property's own
 * name. The first read loads the values from the user's settings store, and where nothing is
 * stored it takes the DefaultSettingValue text converted to the property's type. Changes stay in
 * memory until Save is called on the instance.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Simple.ImageControls.Properties
{
    /// <summary>
    /// The viewer's own settings, kept per user: annotation colours and font size, folder and
    /// search favourites, thumbnail sizes, zoom, the OCR engine (an OCREngines code) and language,
    /// the PDF repair switch and the file types shown in the web viewer (unset: the built-in list).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance, so reads and writes made from different threads
        /// are serialized.
        /// </summary>
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The default text is turned into a Color by name through the type's converter, so
        /// "Yellow" reads back as Color.Yellow.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Yellow")]
        public System.Drawing.Color AnnotationFillColor
        {
            // The key must match the property name exactly, or a SettingsPropertyNotFoundException
            // is thrown, and the cast must match the declared type.
            get { return (System.Drawing.Color)this["AnnotationFillColor"]; }
            set { this["AnnotationFillColor"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Black")]
        public System.Drawing.Color AnnotationLineColor
        {
            get { return (System.Drawing.Color)this["AnnotationLineColor"]; }
            set { this["AnnotationLineColor"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("24")]
        public int AnnotationFontSize
        {
            get { return (int)this["AnnotationFontSize"]; }
            set { this["AnnotationFontSize"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoFixPDF
        {
            get { return (bool)this["AutoFixPDF"]; }
            set { this["AutoFixPDF"] = value; }
        }

        /// <summary>
        /// No DefaultSettingValue is given here, so there is no built-in list to fall back on.
        /// </summary>
        [UserScopedSetting]
        public StringCollection Favorites
        {
            get { return (StringCollection)this["Favorites"]; }
            set { this["Favorites"] = value; }
        }

        [UserScopedSetting]
        public StringCollection Searches
        {
            get { return (StringCollection)this["Searches"]; }
            set { this["Searches"] = value; }
        }

        /// <summary>
        /// The default 4 is the Tesseract (Standard) code in OCREngines. The value is kept as a
        /// plain int, so any code can be stored, listed or not.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4")]
        public int OCREngine
        {
            get { return (int)this["OCREngine"]; }
            set { this["OCREngine"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("English")]
        public string OCRLanguage
        {
            get { return (string)this["OCRLanguage"]; }
            set { this["OCRLanguage"] = value; }
        }

        [UserScopedSetting]
        public string ShowInWebViewer
        {
            get { return (string)this["ShowInWebViewer"]; }
            set { this["ShowInWebViewer"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("200")]
        public int ThumbSizeFolder
        {
            get { return (int)this["ThumbSizeFolder"]; }
            set { this["ThumbSizeFolder"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("200")]
        public int ThumbSizePage
        {
            get { return (int)this["ThumbSizePage"]; }
            set { this["ThumbSizePage"] = value; }
        }

        /// <summary>
        /// The default text "0" is parsed into a float here and into an int for ZoomMode.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public float Zoom
        {
            get { return (float)this["Zoom"]; }
            set { this["Zoom"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ZoomMode
        {
            get { return (int)this["ZoomMode"]; }
            set { this["ZoomMode"] = value; }
        }
    }
}
