using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Annotations;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Images;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.Pdf.TextExtract;
using Atalasoft.Utils.Geometry;
using Simple.FileFunctions;
using PdfBounds = Atalasoft.PdfDoc.Geometry.PdfBounds;

namespace Simple.ImageEdit
{
    //DOC The image editor's PDF redaction primitive: erase text and zones from pages
    //DOC WITHOUT losing the text that stays. For each page that carries burned areas the
    //DOC page is rebuilt as one full-page image - rendered at the source's own resolution
    //DOC (probed from its page image), the areas painted solid black - so the erased text
    //DOC is gone for real; a bilevel source stays 1 bpp. The rebuild keeps the remaining
    //DOC text as invisible glyphs, so it stays searchable. Links and comments carry over
    //DOC where the page keeps its coordinates; form fields do not survive the rebuild.
    //DOC All or nothing: any failure leaves the file untouched.
    public static class PdfRedactor
    {
        /* The raster resolution when a page carries no probeable page image. */
        private const int NativeResolution = 300;

        private const string LayerFont = "Arial";

        //DOC One erased area: a rectangle (PDF points, top-left origin) on a page.
        public sealed class Area
        {
            public int Page;
            public RectangleF Box;
        }

        /* PDF points (1/72 inch) as a 72-dpi resolution - the unit the character boxes
         * are converted to. */
        private static readonly Dpi PointDpi = new Dpi(72, 72, ResolutionUnit.DotsPerInch);

        //DOC Finds every match of the given patterns in a PDF's own text layer. One Area
        //DOC (in PDF points, top-left origin) per matched character box, ready to feed
        //DOC Apply. The probe never modifies the file; a pattern that times out on a page
        //DOC is logged and skipped there.
        public static List<Area> FindMatches(string pdfFile, IList<Regex> patterns)
        {
            List<Area> areas = new List<Area>();
            // An empty list, not null, comes back for no patterns or a missing file, so callers
            // can pass the result straight to Apply.
            if (patterns == null || patterns.Count == 0 || !File.Exists(pdfFile)) return areas;
            // FileShare.ReadWrite lets the probe open a file another handle is still writing; the
            // probe itself only reads.
            using (FileStream stream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (PdfTextDocument document = new PdfTextDocument(stream))
            {
                for (int p = 0; p < document.PageCount; p++)
                    using (PdfTextPage page = document.GetPage(p))
                    {
                        if (page.CharCount == 0) continue;
                        string text = page.GetText(0, page.CharCount);
                        /* One Area per matched character box. */
                        foreach (Regex regex in patterns)
                        {
                            MatchCollection matches;
                            // Matches is lazy, so reading Count forces the whole scan here, inside
                            // the try. Otherwise a timeout would surface later in the foreach,
                            // outside the catch.
                            try { matches = regex.Matches(text); _ = matches.Count; }
                            catch (RegexMatchTimeoutException)
                            {
                                Diag.Warn($"Redaction pattern {regex} timed out on page {p + 1} of {pdfFile}");
                                continue;
                            }
                            foreach (Match match in matches)
                            {
                                if (match.Length == 0) continue;
                                // A match running past the page's characters would ask GetBoxes
                                // for an out-of-range span, so it is skipped.
                                if (match.Index + match.Length > page.CharCount) continue;
                                QuadrilateralF[] boxes = page.GetBoxes(match.Index, match.Length);
                                foreach (QuadrilateralF quad in boxes)
                                {
                                    RectangleF box = ToPoints(page, quad);
                                    // Degenerate quads would be dropped later by Apply anyway;
                                    // skipping them here keeps the result list honest.
                                    if (box.Width > 0 && box.Height > 0)
                                        areas.Add(new Area { Page = p, Box = box });
                                }
                            }
                        }
                    }
            }
            return areas;
        }

        //DOC One Area for a zone dragged on a page: top-left origin, in the resolution
        //DOC the zone was shown at.
        public static Area ZoneArea(int page, double x, double y, double width, double height, double resolution)
        {
            // A zero or negative resolution is taken as 72, meaning the zone is already in points,
            // so there is no division by zero.
            if (resolution <= 0) resolution = 72;
            // For example, a zone at x=300 shown at 300 dpi scales by 72/300 = 0.24 to 72 points.
            double scale = 72 / resolution;
            return new Area { Page = page, Box = new RectangleF((float)(x * scale), (float)(y * scale), (float)(width * scale), (float)(height * scale)) };
        }

        //DOC Erases the areas from the PDF: each page that carries one is rebuilt from its
        //DOC own picture with the areas painted solid black, kept text becomes an invisible
        //DOC glyph layer over the rebuilt picture, links and comments carry over where they
        //DOC can; the file is replaced in place only when the whole job succeeded. Returns 0
        //DOC when there were no usable areas, the number of rebuilt pages otherwise, -1
        //DOC after a logged failure.
        public static int Apply(string pdfFile, IList<Area> areas)
        {
            if (areas == null || areas.Count == 0 || String.IsNullOrEmpty(pdfFile) || !File.Exists(pdfFile)) return 0;
            // A sorted map means pages are rebuilt in ascending order. Each rebuild replaces a
            // page at the same index, so the order does not shift later indexes.
            SortedDictionary<int, List<RectangleF>> byPage = new SortedDictionary<int, List<RectangleF>>();
            foreach (Area area in areas)
            {
                // Null areas, negative pages and empty boxes are ignored silently. If nothing is
                // left, Apply returns 0 and the file is untouched.
                if (area == null || area.Page < 0 || area.Box.Width <= 0 || area.Box.Height <= 0) continue;
                List<RectangleF> list;
                if (!byPage.TryGetValue(area.Page, out list)) byPage[area.Page] = list = new List<RectangleF>();
                list.Add(area.Box);
            }
            if (byPage.Count == 0) return 0;

			string temp = Files.TempFileExt("pdf", "Sample Vendor");
			int rebuilt = 0;
			// The burned pictures stay alive until the save has encoded them.
			List<AtalaImage> burnedPictures = new List<AtalaImage>();
			try
			{
				//DOC The kept text is read before any page is rebuilt; the characters under
				//DOC a burned area are left out.
				Dictionary<int, List<Word>> pieces = new Dictionary<int, List<Word>>();
				// The kept text is read from the untouched file. Once pages are swapped, their
				// text would be gone from the generated document.
				using (FileStream probe = new FileStream(pdfFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (PdfTextDocument textDoc = new PdfTextDocument(probe))
				{
					foreach (KeyValuePair<int, List<RectangleF>> entry in byPage)
					{
						// Page numbers past the end are skipped here and in the rebuild loop
						// rather than failing the job.
						if (entry.Key >= textDoc.PageCount) continue;
						using (PdfTextPage textPage = textDoc.GetPage(entry.Key))
							pieces[entry.Key] = KeptWords(textPage, entry.Value);
					}
				}

				using (FileStream readStream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (FileStream renderStream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (PdfGeneratedDocument doc = new PdfGeneratedDocument(readStream))
				{
					doc.AutomaticValidateAndRepairBeforeSave = true;
					// Inserting at index 0 puts this compressor first in the list of compressors.
					doc.Resources.Images.Compressors.Insert(0, new Atalasoft.dotImage.PdfDoc.Bridge.AtalaImageCompressor());
					string layerFont = null;
					foreach (KeyValuePair<int, List<RectangleF>> entry in byPage)
					{
						int index = entry.Key;
						if (index >= doc.Pages.Count) continue;
						PdfGeneratedPage original = doc.Pages[index] as PdfGeneratedPage;
						// A page that cannot be rebuilt aborts the whole job, so no partially
						// redacted file is saved.
						if (original == null) throw new InvalidOperationException(
							$"Page {index + 1} could not be read as a PDF page");
						bool bilevel, gray;
						int resolution = PageResolution(doc, original, out bilevel, out gray);
						PdfGeneratedPage replacement;
						AtalaImage burned = BurnedPicture(renderStream, index, resolution, entry.Value, bilevel, gray);
						burnedPictures.Add(burned);
						{
							// The page size comes back from the raster. For example, 2550x3300 px
							// at 300 dpi gives 612x792 points.
							double width = burned.Width * 72.0 / resolution, height = burned.Height * 72.0 / resolution;
							replacement = new PdfGeneratedPage(width, height);
							// A fresh GUID keeps every rebuilt page's image resource name unique
							// within the document.
							string name = "PageRedacted" + Guid.NewGuid().ToString("N");
							PdfImageResource res = doc.Resources.Images.FromImage(burned);
							doc.Resources.Images.Add(name, res);
							replacement.DrawingList.Add(new PdfImageShape(name, new PdfBounds(0, 0, width, height)));
							List<Word> kept;
							if (pieces.TryGetValue(index, out kept) && kept.Count > 0)
							{
								// The font resource is added once, on the first page that needs
								// it, and then shared.
								if (layerFont == null) layerFont = doc.Resources.Fonts.AddFromFontName(LayerFont);
								AddTextLayer(replacement, layerFont, kept, height);
							}
							MoveAnnotations(original, replacement, width, height, index);
						}
						// Remove and insert happen at the same index, so the page order is
						// preserved.
						doc.Pages.RemoveAt(index);
						doc.Pages.Insert(index, replacement);
						rebuilt++;
					}
					doc.Save(temp);
				}
				// The original is replaced only after a complete save. Setting temp to null then
				// stops the finally block from deleting the moved file.
				Files.Move(temp, pdfFile, true, true, false);
				temp = null;
				Diag.Info($"Redacted {areas.Count} area(s) on {rebuilt} page(s) of {pdfFile}");
				return rebuilt;
			}
			catch (Exception ex)
			{
				// On any failure the temp file is deleted in finally, and pdfFile has not been
				// written.
				Diag.Error($"Redaction of {pdfFile} failed - the document was NOT redacted: {Strings.ExMessage(ex, " - ")}");
				return -1;
			}
			finally
			{
				Files.Delete(temp, true, false, 2000);
				foreach (AtalaImage burned in burnedPictures) burned.Dispose();
			}
		}

		/* The resolution the source page was drawn at: its page image's pixels over the
		 * page's longer side, where one can be probed, clamped to 72..600 dpi; the native
		 * resolution for pages without one. */
		private static int PageResolution(PdfGeneratedDocument doc, PdfGeneratedPage page, out bool bilevel, out bool gray)
		{
			bilevel = false; gray = false;
			int resolution = NativeResolution;
			string name;
			PdfImageResource resource;
			if (PdfPageInspector.TryFindPageImage(doc, page, out name, out resource) && resource.ImageInfo != null)
			{
				PdfImageInformation info = resource.ImageInfo;
				double span = Math.Max(page.MediaBox.Width, page.MediaBox.Height);
				// For example, a 2550 px long side on a 792 pt page gives 2550/(792/72) ≈ 232 dpi,
				// before the clamp to 72..600.
				if (span > 0) resolution = (int)Math.Round(Math.Max(info.Width, info.Height) / (span / 72.0));
				bilevel = info.Channels == 1 && info.BitsPerChannel == 1;
				gray = info.Channels == 1 && info.BitsPerChannel > 1;
			}
			return Math.Max(72, Math.Min(600, resolution));
		}

		/* The source page drawn at the given resolution, the areas painted solid black:
		 * bilevel sources are binarized back to 1 bpp; everything else becomes grayscale
		 * when the source was gray or the picture holds no color, and keeps its colors
		 * otherwise. The caller disposes the result. */
		private static AtalaImage BurnedPicture(Stream stream, int index, int resolution, List<RectangleF> boxes, bool bilevel, bool gray)
		{
			stream.Position = 0;
			PdfDecoder decoder = new PdfDecoder();
			decoder.Resolution = resolution;
			/* Annotations are not rendered into the picture: the ones that can be kept
			 * move onto the rebuilt page. */
			decoder.RenderSettings = new RenderSettings { AnnotationSettings = AnnotationRenderSettings.None };
			AtalaImage picture = decoder.Read(stream, index, null);
			try
			{
				// Drawing needs a GDI-compatible 24 bpp picture, whatever format the decoder
				// returned.
				if (picture.PixelFormat != PixelFormat.Pixel24bppBgr)
					picture = Replace(picture, picture.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr));
				// The picture's own resolution is preferred, with the requested one as fallback,
				// so boxes in points land on the right pixels.
				double xScale = picture.Resolution.X > 0 ? picture.Resolution.X / 72.0 : resolution / 72.0;
				double yScale = picture.Resolution.Y > 0 ? picture.Resolution.Y / 72.0 : resolution / 72.0;
				using (Graphics graphics = picture.GetGraphics())
				{
					foreach (RectangleF box in boxes)
					{
						// The padding scales with the text height, at least 1 point. For a 10 pt
						// box at 300 dpi, padX is about 4.2 px and padY about 6.9 px, covering
						// ascenders, descenders and antialiasing.
						float padX = (float)(Math.Max(1, box.Height * 0.1) * xScale);
						float padY = (float)(Math.Max(1, box.Height / 6) * yScale);
						// Floor on the near edges and Ceiling on the far edges only ever grow the
						// area, never shrink it.
						float left = (float)Math.Floor(box.Left * xScale) - padX;
						float top = (float)Math.Floor(box.Top * yScale) - padY;
						float right = (float)Math.Ceiling(box.Right * xScale) + padX;
						float bottom = (float)Math.Ceiling(box.Bottom * yScale) + padY;
						graphics.FillRectangle(Brushes.Black, left, top, right - left, bottom - top);
					}
				}
				// Binarizing after painting keeps the black areas black in the 1 bpp result.
				if (bilevel)
				{
					BinarizeCommand command = new BinarizeCommand(BinarizeMethod.FixedThreshold);
					command.ApplyToAnyPixelFormat = true;
					picture = Replace(picture, command.Apply(picture).Image);
				}
				else if (gray || !PdfPageCleanup.HasColor(picture))
					picture = Replace(picture, picture.GetChangedPixelFormat(PixelFormat.Pixel8bppGrayscale));
				return picture;
			}
			catch { picture.Dispose(); throw; }
		}

		/* A result that is null or the argument itself means in place; anything else
		 * replaces the image and the old one is disposed. */
		private static AtalaImage Replace(AtalaImage old, AtalaImage next)
		{
			// This works with commands that return either a new image or the same instance.
			if (next != null && !ReferenceEquals(old, next)) { old.Dispose(); return next; }
			return old;
		}

		/* The page's own text kept for its new text layer: characters whose centres lie
		 * under none of the burned areas, generated glyphs, whitespace and control
		 * characters skipped, runs merged left to right on one line. */
		private static List<Word> KeptWords(PdfTextPage page, List<RectangleF> boxes)
		{
			List<Word> words = new List<Word>();
			Word current = null;
			for (int i = 0; i < page.CharCount; i++)
			{
				char ch = page.CharAt(i);
				RectangleF box = RectangleF.Empty;
				// Generated characters, whitespace and control characters end the current word, so
				// a kept word never spans a gap or an erased character.
				bool skip = page.CharIsGenerated(i) || Char.IsWhiteSpace(ch) || Char.IsControl(ch);
				if (!skip)
				{
					box = ToPoints(page, page.CharBox(i));
					// Characters with neither width nor height have no place on the page and are
					// skipped.
					skip = box.Width <= 0 && box.Height <= 0;   // no box
					if (!skip && UnderBox(box, boxes)) skip = true;
				}
				if (skip) { current = null; continue; }
				if (current == null || !SameLine(current.Box, box))
				{
					current = new Word { Box = box };
					words.Add(current);
				}
				else current.Box = RectangleF.Union(current.Box, box);
				current.Text.Append(ch);
			}
			return words;
		}

		//DOC A character whose centre lies inside a burned area grown by one point.
		private static bool UnderBox(RectangleF ch, List<RectangleF> boxes)
		{
			PointF centre = new PointF(ch.Left + ch.Width / 2, ch.Top + ch.Height / 2);
			foreach (RectangleF box in boxes)
			{
				// The grown copy is a local struct, so the caller's burned boxes stay unchanged.
				RectangleF grown = box; grown.Inflate(1, 1);
				if (grown.Contains(centre)) return true;
			}
			return false;
		}

		private static bool SameLine(RectangleF word, RectangleF next)
		{
			/* The next character's vertical middle inside the word's box band, and no
			 * further from the word than the taller one's height. */
			float mid = next.Top + next.Height / 2;
			if (mid < word.Top || mid > word.Bottom) return false;
			float gap = next.Left - word.Right;
			float limit = Math.Max(word.Height, next.Height);
			// A negative gap allows slight overlap, as with kerning, while still splitting on
			// jumps back or far ahead.
			return gap > -limit && gap < limit;
		}

		//DOC The quad's bounds in PDF points, top-left origin whichever way the page's
		//DOC rotation turned user space around.
		private static RectangleF ToPoints(PdfTextPage page, QuadrilateralF quad)
		{
			// At 72 dpi, converting to "pixels" gives points. Rotation can flip the corners, hence
			// the Min and Abs.
			RectangleF raw = page.ConvertPdfUnitsToPixels(quad, PointDpi).Bounds;
			return new RectangleF(Math.Min(raw.Left, raw.Right), Math.Min(raw.Top, raw.Bottom),
				Math.Abs(raw.Width), Math.Abs(raw.Height));
		}

		/* Each kept word as an invisible text line - the text stays selectable,
		 * searchable and copyable, painted with nothing. Boxes are PDF points with a
		 * top-left origin: the baseline sits a fifth of the word's height above the
		 * box's lower edge. */
		private static void AddTextLayer(PdfGeneratedPage page, string font, List<Word> words, double pageHeight)
		{
			foreach (Word word in words)
			{
				double height = Math.Max(1, word.Box.Height);
				// This converts from top-left to PDF's bottom-up origin. For example, on a 792 pt
				// page a word with bottom 100 and height 10 gets its baseline at 792-100+2 = 694.
				double baseline = pageHeight - word.Box.Bottom + height * 0.2;
				PdfTextLine line = new PdfTextLine(font, height, word.Text.ToString(), new PdfPoint(word.Box.Left, baseline));
				line.RenderMode = PdfTextRenderMode.Invisible;
				page.DrawingList.Add(line);
			}
		}

		/* Annotations move to the rebuilt page only when it keeps the original's
		 * coordinate space (no rotation, origin at zero, same size); form field widgets
		 * and everything on a page whose coordinates changed are dropped and counted in
		 * the log. */
		private static void MoveAnnotations(PdfGeneratedPage from, PdfGeneratedPage to, double width, double height, int index)
		{
			if (from.Annotations.Count == 0) return;
			PdfBounds box = from.MediaBox;
			// A tolerance of under 1 point on the origin and under 2 on the size absorbs rounding
			// from the raster round-trip.
			bool sameCoordinates = from.Rotation == PdfPageRotation.None && Math.Abs(box.Left) < 1 && Math.Abs(box.Bottom) < 1
				&& Math.Abs(box.Width - width) < 2 && Math.Abs(box.Height - height) < 2;
			// The annotations are copied first because the loop removes items from
			// from.Annotations.
			List<BaseAnnotation> annotations = new List<BaseAnnotation>(from.Annotations);
			int lost = 0;
			foreach (BaseAnnotation annotation in annotations)
			{
				if (sameCoordinates && !(annotation is BaseWidgetAnnotation))
				{
					from.Annotations.Remove(annotation);
					to.Annotations.Add(annotation);
				}
				else lost++;
			}
			if (lost > 0) Diag.Warn($"Redaction rebuilt page {index + 1}; {lost} annotation(s) on it could not be kept");
		}

        //DOC One run of kept page text on one line.
        private sealed class Word
        {
            public RectangleF Box;
            public StringBuilder Text = new StringBuilder();
        }
    }
}
