namespace Simple.ImageControls.FileModel
{
    /// <summary>
    /// The kind of annotation the viewer last started drawing; None when no annotation tool is on.
    /// </summary>
    public enum AnnoType
    {
        None,
        Callout,
        Ellipse,
        EmbeddedImage,
        Freehand,
        Line,
        Lines,
        PdfLine,
        PdfMarkup,
        Polygon,
        Rectangle,
        ReferencedImage,
        RubberStamp,
        Text
    }
}
