/*
 * Wraps a PdfDecoder owned by this instance as a multi-frame decoder that rasterizes each PDF page
 * at a resolution scaled down for oversized pages, and passes header queries straight to it. Each
 * page read opens the document to measure the page, uses the shared decoder or a temporary one at
 * the adjusted resolution, and falls back to 72 and then 25 when rendering throws. Stream
 * positions are saved and restored around each document open. Render failures are counted and
 * folded into a running total by Reset.
 */
using System;
using System.Drawing.Drawing2D;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Simple.FileFunctions;

namespace Simple.ImageEdit
{
	///<summary>A PDF decoder that rasterizes each page at a resolution adjusted to the page size, falling back to lower resolutions when rendering fails</summary>
	public class AdvancedPdfDecoder : MultiFramedImageDecoder
  {
    /// <summary>
    /// Once SetDecoder removes it from the registry, this instance owns it. Its Resolution follows
    /// Resolution, and its password and render settings are copied into temporary decoders.
    /// </summary>
    private PdfDecoder decoder;
    private int _Resolution = 300;
    private int _AdjustedHeight = 792;
    public int Resolution
    {
      get { return this._Resolution; }
      set
      {
        // Zero, negative or unchanged values are ignored, so the decoder keeps its last valid
        // resolution.
        if (value > 0 && value != this._Resolution)
        {
          this._Resolution = value;
          decoder.Resolution = value;
        }
      }
    }

    public int AdjustedHeight
    {
      get { return this._AdjustedHeight; }
      set
      {
        // Any value is stored; zero or less turns off the oversized-page scaling in
        // AdjustedResolution.
        this._AdjustedHeight = value;
      }
    }

    public string Password
    {
      get
      {
        return decoder.Password;
      }
      set
      {
        decoder.Password = value;
      }
    }

    private void SetDecoder(int PDFRes = 300)
    {

      try
      {
        // The shared decoder is taken out of the registry so this class owns it and its resolution
        // changes do not leak to other readers. When another instance already took it, this one
        // gets its own.
        decoder = RegisteredDecoders.GetDecoderFromType(typeof(PdfDecoder)) as PdfDecoder ?? new PdfDecoder();
        RegisteredDecoders.Decoders.Remove(decoder);
      }
      catch
      {
        decoder = new PdfDecoder();
      }

      decoder.RenderSettings = new Atalasoft.Imaging.Codec.Pdf.RenderSettings() { AnnotationSettings = Atalasoft.Imaging.Codec.Pdf.AnnotationRenderSettings.All };
      // A non-positive PDFRes keeps the current _Resolution, which starts at 300.
      if (PDFRes > 0)
      {
        _Resolution = PDFRes;
      }
      decoder.Resolution = _Resolution;
    }

    public AdvancedPdfDecoder()
      : base()
    {
      SetDecoder(300);
    }

    public AdvancedPdfDecoder(int PDFRes = 300)
    {
      SetDecoder(PDFRes);
    }

    public int AdjustedResolution(System.IO.Stream stream, int frame = 0)
    {

      double _PDFWidth, _PDFHeight;
      // Reading the Document moves the stream, so the position is restored before the caller
      // renders from it.
      long start = stream.Position;
      using (Atalasoft.Imaging.Codec.Pdf.Document doc = new Atalasoft.Imaging.Codec.Pdf.Document(stream, this.Password))
      {
        _PDFWidth = doc.Pages[frame].Width;
        _PDFHeight = doc.Pages[frame].Height;
      }
      stream.Position = start;


      int result = this.Resolution;
      if (this._AdjustedHeight > 0)
      {

        double maxDimension = Math.Max(_PDFHeight, _PDFWidth);

        // Only pages whose larger side exceeds twice AdjustedHeight are scaled. With
        // AdjustedHeight 792 and a 2000-unit side, 2000 > 1584, so 300 / (2000 / 792) = 118.8,
        // truncated to 118; a 1000-unit side keeps 300.
        if (maxDimension > (this._AdjustedHeight) * 2)
        {
          result = (int)(result / ((double)(maxDimension / this._AdjustedHeight)));
        }
      }

      // The result then goes through ImageMemoryBudget.ClampRenderResolution with the page size,
      // and is never returned below 1.
      result = ImageMemoryBudget.ClampRenderResolution(result, _PDFWidth, _PDFHeight, 32);
      return Math.Max(1, result);
    }

    public override ImageInfo GetImageInfo(System.IO.Stream stream)
    {
      return this.decoder.GetImageInfo(stream);
    }

    public override bool IsValidFormat(System.IO.Stream stream)
    {
      return this.decoder.IsValidFormat(stream);
    }

    public override AtalaImage Read(System.IO.Stream stream, ProgressEventHandler progress)
    {
      return this.OpenFrame(stream, 0);
    }


    public override AtalaImage Read(System.IO.Stream stream, int index, ProgressEventHandler progress)
    {

      return this.OpenFrame(stream, index);
    }


    public ImageCollection LoadAllIntoMemory(System.IO.Stream s)
    {
      ImageCollection col = new ImageCollection();
      // This document is opened with the password, like OpenFrame.
      long start = s.Position;
      using (Document pdf = new Document(s, this.Password))
      {
        int index = 0;
        foreach (Page p in pdf.Pages)
        {
          // Each render reads from the stream, so it is rewound to the saved position before every
          // page.
          s.Position = start;
          // This calls the page overload directly, so a page that fails at every fallback
          // resolution throws out of the loop instead of adding null.
          var img = this.OpenFrame(s, p, index);
          col.Add(img);
          index++;
        }
      }
      return col;
    }

    [System.Diagnostics.DebuggerHidden]
    private AtalaImage OpenFrame(System.IO.Stream s, int frame)
    {
		    long start = s.Position;
		    // The Document is opened outside the try, so a failure to open it throws. An empty
		    // document, an out-of-range frame or a failed render return null instead.
		    using (Document doc = new Document(s, this.Password))
      {
	      if (doc.Pages.Count > 0)
	      {
		      try
		      {
			      s.Position = start;
			      return this.OpenFrame(s, doc.Pages[frame], frame);
		      }
		      catch
		      {
			      return null;
		      }
	      }
	      return null;
      }
    }

    //Lets keep this private
    private AtalaImage OpenFrame(System.IO.Stream stream, Page page, int frame)
    {
      //Scan the PDF and adjust the resoltuion as needed
      int AdjustedResolution = this.AdjustedResolution(stream, frame);
      // AdjustedResolution restores the stream position, so this is still the caller's starting
      // point for each retry.
      long start = stream.Position;

      PdfDecoder tempDecoder = null;
      // The shared decoder is used only at its own resolution. Otherwise a temporary decoder is
      // built, which leaves the shared decoder's Resolution unchanged.
      if (AdjustedResolution != this.decoder.Resolution)
      {
        tempDecoder = new PdfDecoder() { Resolution = AdjustedResolution, Password = this.decoder.Password, RenderSettings = this.decoder.RenderSettings };
      }
      else
      {
        tempDecoder = this.decoder;
      }

      AtalaImage img = null;


      try
      {
        img = new AtalaImage(stream, frame, tempDecoder, null);
      }
      catch
      {
        // Each failed attempt increments _errCount. The second attempt renders at 72, and the
        // third reuses that decoder at 25; a third failure propagates to the caller.
        _errCount++;
        try
        {
          stream.Position = start;
          tempDecoder = new PdfDecoder() { Resolution = 72, Password = this.decoder.Password, RenderSettings = this.decoder.RenderSettings };
          img = new AtalaImage(stream, frame, tempDecoder, null);
        }
        catch
        {
          _errCount++;
          tempDecoder.Resolution = 25;
          stream.Position = start;
          img = new AtalaImage(stream, frame, tempDecoder, null);
        }
      }

      return img;
    }

    public override int GetFrameCount(System.IO.Stream stream)
    {
      return this.decoder.GetFrameCount(stream);
    }

    public override ImageInfo GetImageInfo(System.IO.Stream stream, int frameIndex)
    {
      return this.decoder.GetImageInfo(stream, frameIndex);
    }

    public event EventHandler<PreRasterEventArgs> PreRaster;
    private int _errCount = 0;

    private int _totalErrors = 0;

    public void Reset()
    {
      // For example, three Resets after four failures each give a total of 12 > 10, so
      // DisableExtract is set. Reset never clears it.
      this._totalErrors += this._errCount;
      this._errCount = 0;
      if (this._totalErrors > 10)
      {
        this.DisableExtract = true;
      }
    }

    private bool _DisableExtract = false;
    public bool DisableExtract
    {
      get
      {
        return this._DisableExtract;
      }

      set
      {
        this._DisableExtract = value;
      }
    }



  }
}
