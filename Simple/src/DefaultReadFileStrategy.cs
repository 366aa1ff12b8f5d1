/*
 * Reads frame i of any stream as an AtalaImage, accepting every stream and leaving the annotation
 * transform null.
 */
using System.Drawing.Drawing2D;
using Atalasoft.Imaging;

public class DefaultReadFileStrategy : IReadFileStrategy
{
    public bool CanRead(System.IO.Stream s) => true;

    public AtalaImage GetFrameFromFile(System.IO.Stream s, int i, ref Matrix transformForAnnotations)
    {
        transformForAnnotations = null;
        return new AtalaImage(s, i, null);
    }
}
