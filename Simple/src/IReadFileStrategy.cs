using System.Drawing.Drawing2D;
using Atalasoft.Imaging;

/// <summary>
/// One way of reading the frames of a file: a reader asks each strategy in turn whether it can
/// read the stream and takes the frame from the first that can, with the transform that places
/// the file's annotations on the returned image (null when none is needed).
/// </summary>
public interface IReadFileStrategy
{
    bool CanRead(System.IO.Stream s);

    AtalaImage GetFrameFromFile(System.IO.Stream s, int i, ref Matrix transformForAnnotations);
}
