/*
 * Plain data classes for positioned text lines in a PDF: a document holds blocks, and each block
 * carries text, a page number and a float bounding box of Left, Top, Width and Height. Blocks
 * starts as an empty list and BlockType defaults to "LINE", so new objects need no setup before
 * use.
 */
using System.Collections.Generic;

namespace Simple.ImageEdit
{
    public class PdfGeometryDocument
    {
        public List<PdfLineBlock> Blocks { get; set; } = new List<PdfLineBlock>();
    }

    public class PdfLineBlock
    {
        public string BlockType { get; set; } = "LINE";

        public string Text { get; set; }

        public int Page { get; set; }

        public PdfLineGeometry Geometry { get; set; }
    }

    public class PdfLineGeometry
    {
        public PdfBoundingBox BoundingBox { get; set; }
    }

    public class PdfBoundingBox
    {
        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
    }
}
