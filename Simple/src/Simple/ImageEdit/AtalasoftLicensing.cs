namespace Simple.ImageEdit
{
    /// <summary>
    /// Puts the imaging toolkit's runtime licence in place before its controls are made. The
    /// toolkit stand-in this build runs on takes no licence, so there is nothing to load.
    /// </summary>
    public static class AtalasoftLicensing
    {
        public static void Ensure()
        {
        }
    }
}
