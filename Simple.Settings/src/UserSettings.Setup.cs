namespace Simple.Settings
{
    /// <summary>
    /// State the setup steps (006) read: the OCR Languages step is not left while OCR files are
    /// downloading or installing.
    /// </summary>
    public partial class UserSettings
    {
        public bool IsDownloading { get; set; }

        public bool IsInstalling { get; set; }
    }
}
