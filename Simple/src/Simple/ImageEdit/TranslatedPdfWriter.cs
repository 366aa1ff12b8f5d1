using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Newtonsoft.Json;
using Simple.FileFunctions;

namespace Simple.ImageEdit
{
  /// <summary>
  /// Writes a translated copy of an OCR'd document as a PDF.
  ///
  /// The source document is opened intact, only the recognized text
  /// is covered up, and the translation is drawn back in its place.
  ///
  /// Coordinates: the OCR geometry records its boxes as fractions of the
  /// page with a top-left origin, while PDF text is placed from the
  /// bottom-left in points.
  /// </summary>
  public static class TranslatedPdfWriter
  {
    private const string DefaultFont = "Arial";

    /// <summary>
    /// How far the cover is grown past the OCR box on each side, in points.
    /// </summary>
    private const double CoverPadding = 1d;

    /// <summary>
    /// The narrowest the font may be squeezed horizontally, as a percentage.
    ///
    /// Only used once the font has reached its smallest size and the
    /// translation still does not fit its box.
    /// </summary>
    private const double MinHorizontalScale = 65d;

    /// <summary>
    /// The smallest the font is allowed to get before the width is forced.
    ///
    /// A very short original line with a very long translation would otherwise
    /// need an unreadably small font, so the line is allowed to overflow its
    /// own box rather than being drawn too small to read.
    /// </summary>
    private const double MinFontSize = 4d;

    /// <summary>
    /// The largest share of the page's text ink that may lie outside every
    /// recognized box. Past that share the page is refused and the
    /// document is not translated.
    /// </summary>
    private const double MaxUncoveredInk = 0.5;

    /// <summary>
    /// From here the translated page is worth noting - below it the
    /// recognition was thin and the original language still shows.
    /// </summary>
    private const double LowCoverageWarning = 0.15;

    /// <summary>
    /// A straight run of ink this long - a fraction of the page's longer
    /// side - is a rule, not a letterform, and is not counted as text.
    /// </summary>
    private const double RuleRunFraction = 0.05;

    /// <summary>
    /// The reach of the window, as a fraction of the page's longer side,
    /// inside which an ink pixel is tested for lying in a solid graphic
    /// area rather than in type.
    /// </summary>
    private const double SolidWindowFraction = 0.011666666666666667;

    /// <summary>
    /// How black that window has to be on average to count as solid.
    /// </summary>
    private const double SolidDensity = 0.7;

    /// <summary>
    /// How tall a text box may grow before it is assumed to be a part
    /// spanning the page rather than a line, measured in line heights.
    /// </summary>
    private const double RegionHeightMultiple = 3d;

    /// <summary>
    /// The fewest line tops measured before the spacing is trusted.
    /// </summary>
    private const int MinLinesForPitch = 8;

    /// <summary>
    /// Line tops closer together than this are the same line split by
    /// punctuation or an accent, so they are not counted as a spacing.
    /// </summary>
    private const double MinLinePitch = 2d;

    /// <summary>
    /// Boxes are never trimmed below this fraction of a line's height.
    /// </summary>
    private const double MinBoxHeightScale = 0.35;

    /// <summary>
    /// Writes the translated document to destFile.
    ///
    /// sourceFile may be a PDF or any file that can be exported to one.
    /// </summary>
    public static bool Write(string sourceFile, string destFile, string geometryJson, string fontName = DefaultFont, Action<string> log = null, bool rightToLeft = false)
    {
      // The out reason is dropped; callers that need to know why a write failed use the other
      // overload.
      string reason;
      return Write(sourceFile, destFile, geometryJson, fontName, log, rightToLeft, out reason);
    }

    /// <summary>
    /// Writes the translated document, and says why it could not when it can't.
    ///
    /// When the document was written, reason holds the first low-coverage
    /// warning, or null when every page was recognized well enough.
    /// </summary>
    public static bool Write(string sourceFile, string destFile, string geometryJson, string fontName, Action<string> log, bool rightToLeft, out string reason)
    {
      // Defaulting the logger to a no-op lets every later step call log without a null check.
      if (log == null) log = delegate { };
      reason = null;

      PdfGeometryDocument geometry = Read(geometryJson);
      // A document with no blocks has nothing to cover or draw, so it is refused before any file
      // is touched.
      if (geometry == null || geometry.Blocks.Count == 0)
      {
        reason = "No line positions were available, so the document was not translated.";
        log("Translated PDF skipped: no line geometry to draw.");
        return false;
      }

      if (!FileTypes.IsInType(destFile, "pdf"))
      {
        reason = "The translated document could only be written as a PDF.";
        log("Translated PDF not written: " + destFile + " is not a PDF path.");
        return false;
      }

      string sourcePdf = null;
      // The result is saved here first and only moved onto destFile after a full save, so a failed
      // write never leaves a half-written destination.
      string tempFile = Files.TempFileExt("pdf", "Contoso Apps");
      try
      {
        FileClient client = new FileClient();
        string pdfSource = sourceFile;

        // The source is opened as a PDF so its images, fonts and
        // artwork survive; anything else is exported to a temporary
        // PDF first.
        if (!FileTypes.IsInType(sourceFile, "pdf"))
        {
          sourcePdf = Files.TempFileExt("pdf", "Contoso Apps");
          // The exported copy is deleted in the finally block, whether or not the translation
          // succeeds.
          client.ExportFile(sourceFile, sourcePdf, true, true);
          pdfSource = sourcePdf;
        }

        using (FileStream fs = new FileStream(pdfSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (PdfGeneratedDocument doc = new PdfGeneratedDocument(fs))
        {
          // Repair before save is asked for because covers and text lines are added into a
          // document that was read in, not built here.
          doc.AutomaticValidateAndRepairBeforeSave = true;

          string font = doc.Resources.Fonts.AddFromFontName(fontName);
          PdfFontResource metrics = doc.Resources.Fonts.Get(font);
          int drawn = 0;
          string lowCoverage = null;

          foreach (var byPage in geometry.Blocks.GroupBy(b => b.Page).OrderBy(g => g.Key))
          {
            // Geometry numbers pages from 1, while doc.Pages is indexed from 0.
            int index = byPage.Key - 1;
            // Blocks for a page the document does not have are skipped and logged; they do not
            // fail the whole write.
            if (index < 0 || index >= doc.Pages.Count)
            {
              log("Translated PDF: no page " + byPage.Key + " to draw on.");
              continue;
            }

            PdfGeneratedPage page = doc.Pages[index] as PdfGeneratedPage;
            if (page == null) continue;

            // How tall the page's lines typically are, in points.
            double typicalHeight = MedianHeight(byPage) * page.MediaBox.Height;

            // How much of each box's height the translated line is sized to.
            double lineHeight = BoxHeightScale(byPage, page.MediaBox.Height, typicalHeight);

            // The rendering is made from pdfSource, the same file the page came from, so box
            // fractions land on the matching pixels.
            using (PageBackground background = PageBackground.ForPage(pdfSource, index, log))
            {
              double uncovered = background.UncoveredInk(byPage);
              // Truncated rather than rounded, so 0.496 uncovered reports 50% and is still
              // accepted, while 0.51 reports 49% and is refused.
              int covered = (int)((1 - uncovered) * 100);

              // One thin page refuses the whole document; pages already drawn are not saved,
              // because the save only happens after the loop.
              if (uncovered > MaxUncoveredInk)
              {
                log("Translated PDF refused: only " + covered + "% of page " + byPage.Key + "'s text was recognized, so most of it would stay in the original language under the translation. The document is exported untranslated.");
                reason = "Page " + byPage.Key + " was left untranslated: only " + covered + "% of its text was recognized, which is too little to translate from.";
                return false;
              }

              if (uncovered > LowCoverageWarning)
              {
                string warning = "Page " + byPage.Key + " was translated with " + covered + "% of its text recognized - the rest stays in the original language.";
                log(warning);
                // Only the first warning is kept for reason; the rest go to the log only.
                if (lowCoverage == null) lowCoverage = warning;
              }
              else
              {
                log("Translated PDF: page " + byPage.Key + " recognition covers " + covered + "% of its text.");
              }

              int regions = 0;
              List<PdfLineBlock> lines = new List<PdfLineBlock>();

              foreach (PdfLineBlock block in byPage)
              {
                // Region-shaped blocks are neither covered nor drawn, but they still counted as
                // recognized in UncoveredInk above.
                if (IsRegionShaped(block, page.MediaBox.Height, typicalHeight))
                {
                  regions++;
                }
                else
                {
                  lines.Add(block);
                }
              }

              // Every line is covered before any text is drawn, so a cover
              // can never hide a neighbour's translation.
              foreach (PdfLineBlock block in lines)
              {
                // Covers go into the drawing list first, and later items paint over earlier ones,
                // which is what keeps a cover from blanking text drawn in an earlier pass.
                DrawCover(page, block, background);
              }

              foreach (PdfLineBlock block in lines)
              {
                if (DrawLine(page, block, font, metrics, background, typicalHeight, lineHeight, rightToLeft))
                {
                  drawn++;
                }
              }

              if (regions > 0)
              {
                log("Translated PDF: " + regions + " block(s) on page " + byPage.Key + " span a whole region rather than a line, so they are left in the original language rather than drawn over.");
              }
            }
          }

          // The count runs across all pages, so one page with drawn lines is enough to save the
          // document.
          if (drawn == 0)
          {
            reason = "None of the recognized text could be placed on the translated page.";
            log("Translated PDF skipped: nothing could be placed.");
            return false;
          }

          log("Translated PDF: " + drawn + " lines drawn into " + destFile);
          reason = lowCoverage;
          doc.Save(tempFile);
        }

        // The null marks the temp file as moved, so the finally block does not try to delete it.
        Files.Move(tempFile, destFile, true, true, false);
        tempFile = null;
        return true;
      }
      catch (Exception ex)
      {
        reason = "The translated document could not be written: " + ex.ExMessage(" - ");
        log("Translated PDF failed: " + ex.ExMessage(" - "));
        return false;
      }
      finally
      {
        // Either path may be null here, when no export was made or the move already succeeded.
        Files.Delete(sourcePdf, true, false, 2000);
        Files.Delete(tempFile, true, false, 2000);
      }
    }

    /// <summary>
    /// Reads the geometry JSON; null when it is missing or malformed.
    /// </summary>
    private static PdfGeometryDocument Read(string json)
    {
      if (string.IsNullOrWhiteSpace(json)) return null;
      try
      {
        return JsonConvert.DeserializeObject<PdfGeometryDocument>(json);
      }
      catch (JsonException)
      {
        return null;
      }
    }

    /// <summary>
    /// A block whose box is taller than a few lines is a part the
    /// engine read as one. It is kept in the original language
    /// instead of being covered and drawn over.
    /// </summary>
    private static bool IsRegionShaped(PdfLineBlock block, double pageHeight, double typicalHeight)
    {
      // Without a typical height there is no scale to compare against, so nothing is treated as a
      // region.
      if (typicalHeight <= 0.0) return false;
      if (block == null || block.Geometry == null || block.Geometry.BoundingBox == null) return false;
      // For example, with a typical height of 10 pt, a box taller than 30 pt is a region.
      return block.Geometry.BoundingBox.Height * pageHeight > typicalHeight * RegionHeightMultiple;
    }

    /// <summary>
    /// How much of a line box's height the translated text is sized to.
    ///
    /// The common spacing between the page's distinct line tops is
    /// compared with the typical line height; the result is kept
    /// between MinBoxHeightScale and 1.
    /// </summary>
    private static double BoxHeightScale(IEnumerable<PdfLineBlock> blocks, double pageHeight, double typicalHeight)
    {
      if (typicalHeight <= 0.0) return 1.0;

      // Tops are rounded to 0.1 pt and made distinct, so several blocks on one baseline count as
      // one line.
      List<double> tops = blocks
        .Where(b => b != null && b.Geometry != null && b.Geometry.BoundingBox != null)
        .Select(b => Math.Round(b.Geometry.BoundingBox.Top * pageHeight, 1))
        .Distinct()
        .OrderBy(t => t)
        .ToList();

      // Too few line tops to know the pitch from.
      if (tops.Count < MinLinesForPitch) return 1.0;

      // The common spacing, not the smallest: a line split by an
      // apostrophe or an accent also puts two tops close together.
      List<double> pitches = new List<double>();
      for (int i = 1; i < tops.Count; i++)
      {
        double gap = tops[i] - tops[i - 1];
        // Gaps under 2 pt are dropped so a split line does not pull the median spacing down.
        if (gap >= MinLinePitch) pitches.Add(gap);
      }
      if (pitches.Count == 0) return 1.0;

      pitches.Sort();
      // With pitches of 11, 12, 12, 14 the index is 2, giving 12, the upper middle value.
      double pitch = pitches[pitches.Count / 2];
      // For example, a 12 pt pitch with 16 pt tall boxes gives 0.75; the result is never below
      // 0.35 or above 1.
      return Math.Max(MinBoxHeightScale, Math.Min(1.0, pitch / typicalHeight));
    }

    /// <summary>
    /// The median height across the blocks with usable geometry.
    /// The median rather than the mean, so one inflated line cannot
    /// drag the estimate out from under the others.
    /// </summary>
    private static double MedianHeight(IEnumerable<PdfLineBlock> blocks)
    {
      var heights = blocks
        .Where(b => b != null && b.Geometry != null && b.Geometry.BoundingBox != null && b.Geometry.BoundingBox.Height > 0)
        .Select(b => (double)b.Geometry.BoundingBox.Height)
        .OrderBy(h => h)
        .ToList();

      // Returns 0 when no block has usable geometry; callers read 0 as unknown.
      return heights.Count == 0 ? 0 : heights[heights.Count / 2];
    }

    /// <summary>
    /// Snaps a line height that is close to the typical one onto it, so
    /// lines of a paragraph are drawn at one size; a height far from it
    /// is kept as it is.
    /// </summary>
    private static double Normalize(double height, double typicalHeight)
    {
      if (typicalHeight <= 0) return height;
      // Heights from 0.6 to 1.5 times the typical height snap to it; 9 pt against 10 pt becomes
      // 10, while 20 pt stays 20.
      if (height > typicalHeight * 1.5 || height < typicalHeight * 0.6) return height;
      return typicalHeight;
    }

    /// <summary>
    /// The block's box converted from page fractions to points.
    ///
    /// The vertical axis is flipped because geometry records its
    /// origin at the top of the page while PDF places everything
    /// from the bottom.
    /// </summary>
    private static bool LineBounds(PdfGeneratedPage page, PdfLineBlock block, out double left, out double bottom, out double width, out double height)
    {
      left = bottom = width = height = 0;

      if (block == null || block.Geometry == null || block.Geometry.BoundingBox == null) return false;
      if (string.IsNullOrWhiteSpace(block.Text)) return false;

      PdfBoundingBox box = block.Geometry.BoundingBox;

      left = box.Left * page.MediaBox.Width;
      width = box.Width * page.MediaBox.Width;
      height = box.Height * page.MediaBox.Height;
      // A box with top 0.1 and height 0.05 on a 792 pt page has its bottom at 0.85 * 792 = 673.2
      // pt.
      bottom = (1.0 - box.Top - box.Height) * page.MediaBox.Height;

      // Blank text also returns false, so a block with no text gets neither a cover nor a line.
      return width > 0 && height > 0;
    }

    /// <summary>
    /// Covers the original text with a rectangle, slightly larger than
    /// its box, in the colour of the paper sampled around it.
    /// </summary>
    private static void DrawCover(PdfGeneratedPage page, PdfLineBlock block, PageBackground background)
    {
      double left, bottom, width, height;
      if (!LineBounds(page, block, out left, out bottom, out width, out height)) return;

      PdfBoundingBox box = block.Geometry.BoundingBox;

      page.DrawingList.Add(new PdfRectangle(
        new PdfBounds(
          left - CoverPadding,
          bottom - CoverPadding,
          width + (CoverPadding * 2),
          height + (CoverPadding * 2)),
        PdfColorFactory.FromColor(background.Sample(box))));
    }

    /// <summary>
    /// Draws a single translated line over its covered position.
    /// </summary>
    private static bool DrawLine(PdfGeneratedPage page, PdfLineBlock block, string font, PdfFontResource metrics, PageBackground background, double typicalHeight, double heightScale, bool rightToLeft)
    {
      double left, bottom, width, height;
      if (!LineBounds(page, block, out left, out bottom, out width, out height)) return false;

      string text = block.Text;
      PdfBoundingBox box = block.Geometry.BoundingBox;
      double lineHeight = Normalize(height, typicalHeight) * heightScale;

      double fontSize;
      double scale;
      Fit(text, width, lineHeight, metrics, out fontSize, out scale);

      // Right-to-left text is aligned to the right edge of its box
      // when it fits inside it.
      double x = left;
      if (rightToLeft)
      {
        double measured = Measure(metrics, fontSize, text) * (scale / 100.0);
        // When the text overflows or cannot be measured, it starts at the left edge, the same as
        // left-to-right text.
        if (measured > 0 && measured < width) x = left + (width - measured);
      }

      // The line sits at the top of its box, in a slot of the trimmed
      // line height, lifted slightly off the slot's foot.
      PdfTextLine line = new PdfTextLine(font, fontSize, text, new PdfPoint(x, bottom + (height - lineHeight) + (fontSize * 0.2)));
      line.HorizontalScaling = scale;

      // Ink is the darkest pixel inside the original box, so the translation takes on the colour
      // of the text it replaces.
      line.FillColor = PdfColorFactory.FromColor(background.SampleInk(box));

      // The page is never handed back with invisible text on it.
      line.RenderMode = PdfTextRenderMode.Fill;

      page.DrawingList.Add(line);
      return true;
    }

    /// <summary>
    /// Picks a font size and horizontal scale for text to fit a box.
    ///
    /// The font starts at most of the line height and shrinks to fit the
    /// width; below MinFontSize it is squeezed horizontally instead, down
    /// to MinHorizontalScale, and past that the text overflows.
    /// </summary>
    private static void Fit(string text, double width, double height, PdfFontResource metrics, out double fontSize, out double scale)
    {
      // The font size never starts below 3 pt, even for very small boxes.
      fontSize = Math.Max(3.0, height * 0.85);
      scale = 100.0;

      double measured = Measure(metrics, fontSize, text);
      // When the text cannot be measured, it is drawn at the starting size with no squeeze.
      if (measured <= 0 || measured <= width) return;

      // Width scales linearly with size, so 200 pt of text in a 150 pt box at 10 pt becomes 7.5
      // pt.
      double shrunk = fontSize * (width / measured);
      if (shrunk >= MinFontSize)
      {
        fontSize = shrunk;
        return;
      }

      fontSize = MinFontSize;
      measured = Measure(metrics, fontSize, text);
      if (measured > width)
      {
        // The squeeze stops at 65%; text that still does not fit overflows the box.
        scale = Math.Max(MinHorizontalScale, 100.0 * width / measured);
      }
    }

    /// <summary>
    /// The width of the text at this size in points, or 0 when it
    /// cannot be measured.
    /// </summary>
    private static double Measure(PdfFontResource metrics, double fontSize, string text)
    {
      try
      {
        PdfPoint size = metrics.Metrics.MeasureText(fontSize, text);
        return size.X;
      }
      catch
      {
        return 0;
      }
    }

    /// <summary>
    /// A small rendering of one page, used to pick the colours of the
    /// cover and the ink and to measure how much of the page's text the
    /// recognition found.
    /// </summary>
    private sealed class PageBackground : IDisposable
    {
      /// <summary>
      /// The longest side of the rendering, in pixels.
      /// </summary>
      private const int SampleSize = 1200;

      /// <summary>
      /// How far up the brightness order the cover colour is taken from
      /// the pixels around a box.
      /// </summary>
      private const double PaperPercentile = 0.9;

      /// <summary>
      /// How much darker than the paper a sample may be before the
      /// paper colour is used instead.
      /// </summary>
      private const int PaperFallbackMargin = 24;

      /// <summary>
      /// The least brightness, summed over the three channels, a pixel
      /// needs to be considered paper.
      /// </summary>
      private const int PaperMinimumLuma = 160;

      private Bitmap _bitmap;
      private Color? _paper;

      /// <summary>
      /// Renders the page; when that fails the background is left empty
      /// and every cover comes out white.
      /// </summary>
      public static PageBackground ForPage(string file, int index, Action<string> log)
      {
        PageBackground background = new PageBackground();
        try
        {
          using (AtalaImage image = new AtalaImage(file, index, null))
          {
            ResampleCommand resample = new ResampleCommand();
            // The longer side is capped at 1200 pixels, which keeps the GetPixel scans on this
            // rendering to a bounded cost.
            resample.MaxSize = SampleSize;
            using (AtalaImage small = resample.Apply(image).Image)
            {
              background._bitmap = small.ToBitmap();
            }
          }
        }
        catch (Exception ex)
        {
          log("Translated PDF: page " + (index + 1) + " background could not be sampled (" + ex.ExMessage(" - ") + "); covering in white.");
        }
        return background;
      }

      /// <summary>
      /// Which pixels are dark enough to be ink.
      /// </summary>
      private bool[,] InkMap(int w, int h)
      {
        bool[,] ink = new bool[w, h];
        for (int y = 0; y < h; y++)
        {
          for (int x = 0; x < w; x++)
          {
            Color pixel = _bitmap.GetPixel(x, y);
            // A pixel counts as ink when its channel sum is below 450, an average under 150 per
            // channel.
            ink[x, y] = pixel.R + pixel.G + pixel.B < 450;
          }
        }
        return ink;
      }

      /// <summary>
      /// Which ink pixels belong to rules and solid graphics rather
      /// than to type.
      /// </summary>
      private static bool[,] StructuralMap(bool[,] ink, int w, int h)
      {
        bool[,] structural = new bool[w, h];
        // The run limit is never under 12 pixels; at 1200 pixels, 5% is 60.
        int runLimit = Math.Max(12, (int)(Math.Max(w, h) * RuleRunFraction));
        MarkLongRuns(ink, structural, w, h, true, runLimit);
        MarkLongRuns(ink, structural, w, h, false, runLimit);
        MarkSolidAreas(ink, structural, w, h);
        return structural;
      }

      /// <summary>
      /// Marks every unbroken run of ink at least runLimit long.
      /// </summary>
      private static void MarkLongRuns(bool[,] ink, bool[,] structural, int w, int h, bool horizontal, int runLimit)
      {
        int lines = horizontal ? h : w;
        int length = horizontal ? w : h;
        for (int line = 0; line < lines; line++)
        {
          int runStart = 0;
          // The loop runs to pos == length with isInk false there, so a run that touches the edge
          // is still closed and measured.
          for (int pos = 0; pos <= length; pos++)
          {
            bool isInk = pos < length && (horizontal ? ink[pos, line] : ink[line, pos]);
            if (isInk) continue;

            if (pos - runStart >= runLimit)
            {
              for (int i = runStart; i < pos; i++)
              {
                if (horizontal)
                {
                  structural[i, line] = true;
                }
                else
                {
                  structural[line, i] = true;
                }
              }
            }
            runStart = pos + 1;
          }
        }
      }

      /// <summary>
      /// Marks ink pixels whose surroundings are at least SolidDensity
      /// ink, using a summed-area table for the window counts.
      /// </summary>
      private static void MarkSolidAreas(bool[,] ink, bool[,] structural, int w, int h)
      {
        int[,] sums = new int[w + 1, h + 1];
        for (int y = 0; y < h; y++)
        {
          for (int x = 0; x < w; x++)
          {
            // Each entry holds the ink count of the rectangle above and to the left, which lets
            // any window be counted in four lookups.
            sums[x + 1, y + 1] = sums[x, y + 1] + sums[x + 1, y] - sums[x, y] + (ink[x, y] ? 1 : 0);
          }
        }

        // At 1200 pixels the reach is 14, a 29 by 29 window; it is never under 3.
        int reach = Math.Max(3, (int)Math.Round(Math.Max(w, h) * SolidWindowFraction));
        for (int y = 0; y < h; y++)
        {
          for (int x = 0; x < w; x++)
          {
            if (!ink[x, y] || structural[x, y]) continue;

            int left = Math.Max(0, x - reach);
            int right = Math.Min(w, x + reach + 1);
            int top = Math.Max(0, y - reach);
            int bottom = Math.Min(h, y + reach + 1);
            int dark = sums[right, bottom] - sums[left, bottom] - sums[right, top] + sums[left, top];
            // Windows are clipped at the edges, and the density is taken over the clipped area
            // only.
            int area = (right - left) * (bottom - top);
            if (area > 0 && (double)dark / area >= SolidDensity)
            {
              structural[x, y] = true;
            }
          }
        }
      }

      /// <summary>
      /// The share of the page's text ink that lies outside every box,
      /// leaving rules and solid graphics out of the count.
      /// </summary>
      public double UncoveredInk(IEnumerable<PdfLineBlock> blocks)
      {
        // When the page could not be rendered, or on any error, 0 is returned, so the page always
        // passes the coverage check.
        if (_bitmap == null) return 0;
        try
        {
          int w = _bitmap.Width;
          int h = _bitmap.Height;
          bool[,] inBox = new bool[w, h];

          foreach (PdfLineBlock block in blocks)
          {
            if (block == null || block.Geometry == null || block.Geometry.BoundingBox == null) continue;

            PdfBoundingBox box = block.Geometry.BoundingBox;
            // Each box is grown by one pixel on every side, so that rounding does not leave its
            // own edge ink outside the box.
            int left = Math.Max(0, (int)Math.Floor(box.Left * w) - 1);
            int right = Math.Min(w, (int)Math.Ceiling((box.Left + box.Width) * w) + 1);
            int top = Math.Max(0, (int)Math.Floor(box.Top * h) - 1);
            int bottom = Math.Min(h, (int)Math.Ceiling((box.Top + box.Height) * h) + 1);
            for (int y = top; y < bottom; y++)
            {
              for (int x = left; x < right; x++)
              {
                inBox[x, y] = true;
              }
            }
          }

          bool[,] ink = InkMap(w, h);
          bool[,] structural = StructuralMap(ink, w, h);
          long total = 0;
          long outside = 0;
          for (int y = 0; y < h; y++)
          {
            for (int x = 0; x < w; x++)
            {
              if (!ink[x, y] || structural[x, y]) continue;
              total++;
              if (!inBox[x, y]) outside++;
            }
          }
          return total == 0 ? 0 : (double)outside / total;
        }
        catch
        {
          return 0;
        }
      }

      /// <summary>
      /// The darkest colour inside the box, taken as the colour of its ink.
      /// </summary>
      public Color SampleInk(PdfBoundingBox box)
      {
        if (_bitmap == null) return Color.Black;
        try
        {
          int w = _bitmap.Width;
          int h = _bitmap.Height;
          int left = Math.Max(0, (int)Math.Floor(box.Left * w));
          int right = Math.Min(w, (int)Math.Ceiling((box.Left + box.Width) * w));
          int top = Math.Max(0, (int)Math.Floor(box.Top * h));
          int bottom = Math.Min(h, (int)Math.Ceiling((box.Top + box.Height) * h));

          Color darkest = Color.Black;
          int least = int.MaxValue;
          for (int y = top; y < bottom; y++)
          {
            for (int x = left; x < right; x++)
            {
              Color pixel = _bitmap.GetPixel(x, y);
              int luma = pixel.R + pixel.G + pixel.B;
              if (luma < least)
              {
                least = luma;
                darkest = pixel;
              }
            }
          }
          // An empty box, with no pixels scanned, falls back to black.
          return least == int.MaxValue ? Color.Black : darkest;
        }
        catch
        {
          return Color.Black;
        }
      }

      /// <summary>
      /// The most common light colour on the page, taken as its paper.
      /// </summary>
      private Color Paper()
      {
        if (_paper.HasValue) return _paper.Value;

        _paper = Color.White;
        try
        {
          if (_bitmap != null)
          {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            int w = _bitmap.Width;
            int h = _bitmap.Height;
            // Only every third pixel in each direction is sampled; the result is cached for the
            // page.
            for (int y = 0; y < h; y += 3)
            {
              for (int x = 0; x < w; x += 3)
              {
                int argb = _bitmap.GetPixel(x, y).ToArgb();
                // Pixels with a channel sum under 160 are left out, so dark areas cannot win as
                // the paper colour.
                if (Luma(argb) < PaperMinimumLuma) continue;
                int count;
                counts[argb] = counts.TryGetValue(argb, out count) ? count + 1 : 1;
              }
            }
            if (counts.Count > 0)
            {
              _paper = Color.FromArgb(counts.OrderByDescending(p => p.Value).First().Key);
            }
          }
        }
        catch
        {
          _paper = Color.White;
        }
        return _paper.Value;
      }

      /// <summary>
      /// The colour to cover a box with, sampled from the rows just above
      /// and below it; the page's paper when the sample is much darker.
      /// </summary>
      public Color Sample(PdfBoundingBox box)
      {
        if (_bitmap == null) return Color.White;
        try
        {
          Dictionary<int, int> counts = new Dictionary<int, int>();
          int w = _bitmap.Width;
          int h = _bitmap.Height;
          int left = (int)Math.Floor(box.Left * w);
          int right = (int)Math.Ceiling((box.Left + box.Width) * w);
          int top = (int)Math.Floor(box.Top * h);
          int bottom = (int)Math.Ceiling((box.Top + box.Height) * h);

          // The rows two pixels above and below the box are sampled, outside the text they are
          // meant to cover.
          Tally(counts, left - 2, right + 2, top - 2, w, h);
          Tally(counts, left - 2, right + 2, bottom + 2, w, h);
          if (counts.Count == 0) return Paper();

          List<int> samples = new List<int>();
          foreach (KeyValuePair<int, int> pair in counts)
          {
            for (int i = 0; i < pair.Value; i++)
            {
              samples.Add(pair.Key);
            }
          }
          samples.Sort((p, q) => Luma(p).CompareTo(Luma(q)));

          // The 90th percentile by brightness favours paper over stray ink that falls in the
          // sampled rows.
          Color sampled = Color.FromArgb(samples[(int)((samples.Count - 1) * PaperPercentile)]);
          Color paper = Paper();
          // For example, a sample with sum 700 against paper at 750 is darker by more than 24, so
          // the paper colour is used.
          return Luma(sampled.ToArgb()) + PaperFallbackMargin < Luma(paper.ToArgb()) ? paper : sampled;
        }
        catch
        {
          return Color.White;
        }
      }

      private static int Luma(int argb)
      {
        Color color = Color.FromArgb(argb);
        return color.R + color.G + color.B;
      }

      /// <summary>
      /// Counts the colours of about a dozen pixels along one row.
      /// </summary>
      private void Tally(Dictionary<int, int> counts, int xFrom, int xTo, int y, int w, int h)
      {
        if (y < 0 || y >= h) return;

        // The step is a twelfth of the span, so about a dozen pixels are sampled whatever the box
        // width.
        int step = Math.Max(1, (xTo - xFrom) / 12);
        for (int x = Math.Max(0, xFrom); x < Math.Min(w, xTo); x += step)
        {
          int argb = _bitmap.GetPixel(x, y).ToArgb();
          int count;
          counts[argb] = counts.TryGetValue(argb, out count) ? count + 1 : 1;
        }
      }

      public void Dispose()
      {
        if (_bitmap != null)
        {
          _bitmap.Dispose();
          _bitmap = null;
        }
      }
    }
  }
}
