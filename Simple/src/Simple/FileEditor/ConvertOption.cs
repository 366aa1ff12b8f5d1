namespace Simple.FileEditor
{
    /// <summary>
    /// How a conversion changes the colours of the pages; the numbers are the colour setting
    /// handed to SetColorConvertOption.
    /// </summary>
    public enum ConvertOption
    {
        /// <summary>The colours are not changed.</summary>
        None = 0,
        /// <summary>Pages become black and white.</summary>
        BlackandWhite = 1,
        /// <summary>Every page is binarized.</summary>
        ConvertToBinary = 2,
        /// <summary>Pages stay as they are, except that bilevel content is binarized when AutoBinarize is on.</summary>
        AsIs = 3
    }

    /// <summary>
    /// How the images of a converted PDF are compressed.
    /// </summary>
    public enum CompressionType
    {
        /// <summary>The codec's advanced image compression.</summary>
        Advanced,
        /// <summary>CCITT Group 4 (two-dimensional), for 1-bit pages.</summary>
        CCITTG42D
    }
}
