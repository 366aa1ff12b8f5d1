/*
 * Drives the image viewer's editing jobs directly, without its window. The jobs covered are text
 * search with markup and redaction in PDFs, splitting and merging TIFF pages, mouse selection in a
 * folder thumbnail view, and moving cut pages through a serialized selection. The tests also burn
 * and delete annotations in TIFF and PDF files, read barcodes, search folders and reload saved
 * settings. Results are checked by reading the files back: frame counts, page widths, PDF text and
 * annotations, and the colour of rendered pixels at known spots. The assertions expect each sample
 * TIFF page to be 200 plus its page index pixels wide, so a page's width tells which original page
 * it is.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Atalasoft.Annotate;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.WinControls;
using Simple.BarcodeEdit;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.Tests.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageControls
{
	/// <summary>
	/// The viewer's (BrowserData's) jobs below its window: the editor, thumbnail views, page
	/// selection and settings it drives, called as BrowserData calls them.
	/// </summary>
	public class BrowserJobTests
	{
		private readonly string _folder = Samples.Folder();

		private AnnoEditor Editor()
		{
			// The editor gets null for all four constructor arguments, and each test builds a new
			// one.
			return new AnnoEditor(null, null, null, null);
		}

		/// <summary>Page thumbnails of a file, as the viewer lists them, with the given pages (0-based) selected.</summary>
		private static ThumbnailView Pages(string file, int count, params int[] selected)
		{
			ThumbnailView view = new ThumbnailView();
			// Each thumbnail stands for frame i of the file and is labelled with its 1-based
			// number; SelectThumbnails then marks the given 0-based indices.
			for (int i = 0; i < count; i++)
				view.Items.Add(new Thumbnail(file, i, (i + 1).ToString(), file));
			ThumbnailEdit.SelectThumbnails(selected, view);
			return view;
		}

		[Fact]
		public void SearchGoesFromMatchToMatchThenEnds()
		{
			string pdf = Samples.Pdf(_folder, "search.pdf", 3, "Total due");
			AnnoEditor editor = Editor();
			// A fresh editor reports NewSearch, and it reports it again once a search runs past
			// its last match.
			Assert.True(editor.NewSearch);
			// Searching from page 2 without matching case finds Total on pages 2 and 3, then
			// returns an empty string.
			editor.BeginSearch("total", 2, false, Atalasoft.Annotate.Pdf.PdfMarkupType.Highlight, Color.Yellow);
			Assert.Equal("Total", editor.SearchNextText(false, pdf));
			Assert.Equal(2, editor.SearchPageNumber);
			Assert.Equal("Total", editor.SearchNextText(false, pdf));
			Assert.Equal(3, editor.SearchPageNumber);
			Assert.Equal("", editor.SearchNextText(false, pdf));
			Assert.True(editor.NewSearch);

			// With the third argument true the text is taken as a pattern, so Page \d matches Page
			// 1 on the first page.
			editor.BeginSearch(@"Page \d", 1, true, Atalasoft.Annotate.Pdf.PdfMarkupType.Highlight, Color.Yellow);
			Assert.Equal("Page 1", editor.SearchNextText(false, pdf));
		}

		[Fact]
		public void SearchMarksUpOrRedactsTheSelectedFiles()
		{
			string marked = Samples.Pdf(_folder, "marked.pdf", 2, "Account 12345");
			string redacted = Samples.Pdf(_folder, "redacted.pdf", 1, "Account 12345");
			AnnoEditor editor = Editor();
			editor.BeginSearch("12345", 1, false, Atalasoft.Annotate.Pdf.PdfMarkupType.StrikeOut, Color.Red);
			// Without redaction every page of the file gets a strike-out annotation and the text
			// stays; with redaction, below, the matched number is removed while the rest of the
			// line remains.
			editor.SearchSelectedFiles(new[] { marked }, false);
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(marked))
				foreach (UglyToad.PdfPig.Content.Page page in doc.GetPages())
					Assert.Contains(page.ExperimentalAccess.GetAnnotations(), a => a.Type == UglyToad.PdfPig.Annotations.AnnotationType.StrikeOut);
			Assert.Contains("12345", editor.GetPDFText(marked));

			editor.SearchSelectedFiles(new[] { redacted }, true);
			Assert.DoesNotContain("12345", editor.GetPDFText(redacted));
			Assert.Contains("Account", editor.GetPDFText(redacted));
		}

		[Fact]
		public void SplitsSelectedPagesAndMergesSelectedFiles()
		{
			string tiff = Samples.Tiff(_folder, "split.tif", 4);
			// Thumbnails 1 and 3 are selected, which are pages 2 and 4.
			PageSelection selection = new PageSelection(ThumbnailEdit.GetSelectedPages(Pages(tiff, 4, 1, 3)));
			string[] parts = Editor().SplitFile(tiff, tiff, true, 1, selection.Pages);
			// The selected pages are where new files start: pages 1 | 2-3 | 4.
			Assert.Equal(new[] { 1, 2, 1 }, parts.Select(p => Widths(p).Length).ToArray());
			// First-page widths 200, 201 and 203 show that the parts begin with original pages 1,
			// 2 and 4; the source file is removed.
			Assert.Equal(new[] { 200, 201, 203 }, parts.Select(p => Widths(p)[0]).ToArray());
			Assert.False(File.Exists(tiff));

			string first = Samples.Tiff(_folder, "first.tif", 2);
			string second = Samples.Tiff(_folder, "second.tif", 3);
			FolderThumbnailView folder = new FolderThumbnailView { ExtensionFilter = "*.tif", ImageFolder = _folder };
			// The folder view lists every TIFF in the sample folder, so the two files are found by
			// path and their indices are selected.
			ThumbnailEdit.SelectThumbnails(new[] { folder.Items.IndexOf(folder.Items.Single(t => t.FilePath == first)), folder.Items.IndexOf(folder.Items.Single(t => t.FilePath == second)) }, folder);
			string[] selected = ThumbnailEdit.GetSelectedFiles(folder);
			Assert.True(Editor().ExportSelectedFiles(selected, selected[0], true, true));
			// Merging appends the second file's three pages to the first file's two, giving five,
			// and deletes the second file.
			Assert.Equal(5, RegisteredDecoders.GetImageInfo(first).FrameCount);
			Assert.False(File.Exists(second));
		}

		[Fact]
		public void ClicksSelectFilesInTheFolderView()
		{
			string[] files = Enumerable.Range(0, 4).Select(i => Samples.Image(_folder, "pick" + i + ".png")).ToArray();
			using (FolderThumbnailView view = new FolderThumbnailView { ExtensionFilter = "*.png", ImageFolder = _folder, ThumbSize = new Size(40, 40), Size = new Size(100, 300) })
			{
				// A left button press on a cell, with Ctrl (8) or Shift (4) held, as the window sends it.
				Action<int, int> click = (cell, keys) => typeof(System.Windows.Forms.Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(view, new object[] { System.Windows.Forms.Message.Create(view.Handle, 0x201, (IntPtr)keys, (IntPtr)((cell * 40 + 5) << 16 | 10)) });
				// The low word of the position is x and the high word is y, so cell 2 is pressed
				// at x 10, y 85, which is 5 pixels into the cell's 40-pixel band.
				click(0, 0);
				click(2, 4);
				click(1, 8);
				// A plain click picks file 0, Shift-click extends the selection to files 0 to 2,
				// and Ctrl-click on file 1 removes it, leaving files 0 and 2.
				Assert.Equal(new[] { files[0], files[2] }, ThumbnailEdit.GetSelectedFiles(view));
				click(3, 0);
				// A plain click replaces the whole selection.
				Assert.Equal(new[] { files[3] }, ThumbnailEdit.GetSelectedFiles(view));
			}
		}

		[Fact]
		public void CutPagesGoThroughTheClipboardIntoAnotherFile()
		{
			string source = Samples.Tiff(_folder, "source.tif", 3);
			string target = Samples.Tiff(_folder, "target.tif", 1);
			PageSelection copied = new PageSelection(ThumbnailEdit.GetSelectedPages(Pages(source, 3, 0, 2)));
			PageSelection pasted;
			using (MemoryStream clipboard = new MemoryStream())
			{
				// Serializing the selection and reading it back stands for the clipboard copy, so
				// PageSelection must stay serializable.
				new BinaryFormatter().Serialize(clipboard, copied);
				clipboard.Position = 0;
				pasted = (PageSelection)new BinaryFormatter().Deserialize(clipboard);
			}
			Assert.Equal(2, pasted.Items.Count);
			Assert.True(Editor().ExportSelectedFrames(pasted.Items.ToArray(), target, false, true));
			// The cut pages 0 and 2 (widths 200 and 202) are appended after the target's single
			// page and removed from the source, which keeps only page 1.
			Assert.Equal(new[] { 200, 200, 202 }, Widths(target));
			Assert.Equal(new[] { 201 }, Widths(source));
		}

		private static int[] Widths(string file)
		{
			return Enumerable.Range(0, RegisteredDecoders.GetImageInfo(file).FrameCount).Select(f => RegisteredDecoders.GetImageInfo(file, f).Size.Width).ToArray();
		}

		/// <summary>A TIFF page carrying a text annotation, stored as the viewer stores it.</summary>
		private string Annotated(string name)
		{
			string file = Path.Combine(_folder, name);
			LayerCollection layers = new LayerCollection();
			// One layer holds a single text annotation near the top left of a blank 200 by 300
			// white page.
			layers.Add(new LayerAnnotation(new AnnotationUICollection(new AnnotationUI[] { new TextAnnotation(new TextData(new RectangleF(20, 20, 150, 40), "APPROVED")) })));
			using (Bitmap white = new Bitmap(200, 300))
			using (Graphics g = Graphics.FromImage(white))
			{
				g.Clear(Color.White);
				using (Stream s = File.Create(file))
					Editor().Save(s, AtalaImage.FromBitmap(white, false), layers, new TiffEncoder());
			}
			return file;
		}

		[Fact]
		public void BurnsAndDeletesAnnotations()
		{
			string burned = Annotated("burned.tif");
			string deleted = Annotated("deleted.tif");
			AnnoEditor editor = Editor();
			Assert.Equal(new[] { 0 }, editor.PagesWithAnnotations(burned));

			// Burning removes the annotation but leaves its ink on the page, while deleting leaves
			// a blank page.
			editor.ProcessMultipleFiles(editor.BurnAnnotations, new[] { burned });
			Assert.False(editor.PageHasAnnotation(burned, 0));
			Assert.False(editor.PageIsBlank(burned, 0));

			editor.DeleteAnnotations(deleted);
			Assert.False(editor.PageHasAnnotation(deleted, 0));
			Assert.True(editor.PageIsBlank(deleted, 0));
		}

		[Fact]
		public void BurnsPdfAnnotationsWhereTheyWere()
		{
			string pdf = Samples.Pdf(_folder, "burnpdf.pdf", 1);
			PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
			PdfSharp.Pdf.PdfDictionary note = new PdfSharp.Pdf.PdfDictionary(doc);
			note.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
			note.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/FreeText");
			// 350-550 pt from the left, 500-560 pt from the top of the 612 x 792 pt page.
			note.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(350), new PdfSharp.Pdf.PdfReal(232), new PdfSharp.Pdf.PdfReal(550), new PdfSharp.Pdf.PdfReal(292));
			note.Elements["/Contents"] = new PdfSharp.Pdf.PdfString("BURNME");
			doc.Internals.AddObject(note);
			doc.Pages[0].Elements["/Annots"] = new PdfSharp.Pdf.PdfArray(doc, note.Reference);
			doc.Save(pdf);

			Assert.True(Editor().BurnAnnotations(pdf));
			using (AtalaImage page = new AtalaImage(pdf, 0, null))
			using (Bitmap bitmap = page.ToBitmap())
			{
				// ink counts dark pixels in a box given in points and scaled to the bitmap: a left
				// edge of 350 pt on a bitmap W pixels wide starts at column 350 / 612 × W, and top
				// and bottom scale the same way through 792.
				Func<double, double, double, double, int> ink = (left, top, right, bottom) => Enumerable.Range((int)(top / 792 * bitmap.Height), (int)((bottom - top) / 792 * bitmap.Height))
					.Sum(y => Enumerable.Range((int)(left / 612 * bitmap.Width), (int)((right - left) / 612 * bitmap.Width)).Count(x => bitmap.GetPixel(x, y).GetBrightness() < 0.5f));
				// The burned note must leave ink inside its own box and none in the empty area to
				// its upper left.
				Assert.True(ink(350, 500, 550, 560) > 200);
				Assert.Equal(0, ink(100, 150, 350, 500));
			}
		}

		[Fact]
		public void SavedShapesAndMarkupAreBurnedWhereTheyWereDrawn()
		{
			string pdf = Samples.Pdf(_folder, "shapes.pdf", 1);
			AnnoEditor editor = Editor();
			using (AtalaImage shown = new AtalaImage(pdf, 0, null))
			{
				// Shapes are placed by fractions of the rendered page: the highlight covers 50 to
				// 80 percent across and 50 to 55 percent down, the ellipse 10 to 30 across and 70
				// to 80 down, and the red line runs across at 30 percent down.
				float w = shown.Width, h = shown.Height;
				Atalasoft.Annotate.Wpf.WpfAnnotationUI[] drawn =
				{
					new Atalasoft.Annotate.Wpf.Pdf.WpfPdfMarkupAnnotation(new[] { new Atalasoft.Utils.Geometry.QuadrilateralF(new PointF(w * .5f, h * .5f), new PointF(w * .8f, h * .5f), new PointF(w * .8f, h * .55f), new PointF(w * .5f, h * .55f)) },
						Atalasoft.Annotate.Pdf.PdfMarkupType.Highlight, new AnnotationBrush(Color.FromArgb(120, Color.Yellow)), null, "", "", DateTime.Now),
					new Atalasoft.Annotate.Wpf.WpfEllipseAnnotation(new System.Windows.Rect(w * .1, h * .7, w * .2, h * .1), new AnnotationBrush(Color.Blue), new AnnotationPen(Color.Blue, 2)),
					new Atalasoft.Annotate.Wpf.WpfLineAnnotation(new System.Windows.Point(w * .1, h * .3), new System.Windows.Point(w * .9, h * .3), new AnnotationPen(Color.Red, 6))
				};
				// SaveImage takes a 1-based page number, here the page shown from frame 0.
				editor.SaveImage(pdf, 1, shown, drawn);
			}
			Assert.True(editor.BurnAnnotations(pdf));
			using (AtalaImage page = new AtalaImage(pdf, 0, null))
			using (Bitmap bitmap = page.ToBitmap())
			{
				Func<double, double, Color> at = (x, y) => bitmap.GetPixel((int)(x * bitmap.Width), (int)(y * bitmap.Height));
				// The yellow highlight shows as high red and low blue; the point above it, at 45
				// percent down, must keep full blue.
				Assert.True(at(.65, .525).B < 200 && at(.65, .525).R > 200);
				Assert.True(at(.2, .75).B > 200 && at(.2, .75).R < 100);
				Assert.True(at(.5, .3).R > 200 && at(.5, .3).G < 100);
				Assert.Equal(255, at(.65, .45).B);
			}
		}

		[Fact]
		public void BurnsAPdfShapeWithoutColoursAsNoInk()
		{
			string pdf = Samples.Pdf(_folder, "nocolour.pdf", 1);
			PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
			PdfSharp.Pdf.PdfArray annots = new PdfSharp.Pdf.PdfArray(doc);
			foreach (bool coloured in new[] { false, true })
			{
				// Squares 100-300 pt from the left, 300-400 pt (without colours) and 500-600 pt (red) from the top.
				PdfSharp.Pdf.PdfDictionary square = new PdfSharp.Pdf.PdfDictionary(doc);
				square.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
				square.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Square");
				square.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(100), new PdfSharp.Pdf.PdfReal(coloured ? 192 : 392), new PdfSharp.Pdf.PdfReal(300), new PdfSharp.Pdf.PdfReal(coloured ? 292 : 492));
				if (coloured)
					square.Elements["/IC"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(1), new PdfSharp.Pdf.PdfReal(0), new PdfSharp.Pdf.PdfReal(0));
				doc.Internals.AddObject(square);
				annots.Elements.Add(square.Reference);
			}
			doc.Pages[0].Elements["/Annots"] = annots;
			doc.Save(pdf);

			Assert.True(Editor().BurnAnnotations(pdf));
			using (AtalaImage page = new AtalaImage(pdf, 0, null))
			using (Bitmap bitmap = page.ToBitmap())
			{
				Func<double, double, Color> at = (x, y) => bitmap.GetPixel((int)(x / 612 * bitmap.Width), (int)(y / 792 * bitmap.Height));
				// The square without /IC burns with no fill, while the square with a red /IC is
				// filled.
				Assert.Equal(Color.White.ToArgb(), at(200, 350).ToArgb());
				Assert.True(at(200, 550).R > 200 && at(200, 550).G < 60);
			}
		}

		[Fact]
		public void EmbeddedImagesStayInTheSavedFileWithoutTheirSource()
		{
			string logo = Path.Combine(_folder, "logo.png");
			using (Bitmap red = new Bitmap(60, 60))
			{
				using (Graphics g = Graphics.FromImage(red))
					g.Clear(Color.Red);
				red.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
			}
			string[] files = { Samples.Tiff(_folder, "logo.tif", 1), Samples.Pdf(_folder, "logo.pdf", 1) };
			AnnoEditor editor = Editor();
			foreach (string file in files)
				using (AtalaImage shown = new AtalaImage(file, 0, null))
				{
					Atalasoft.Annotate.Wpf.WpfEmbeddedImageAnnotation image = new Atalasoft.Annotate.Wpf.WpfEmbeddedImageAnnotation(new AnnotationImage(logo),
						new System.Windows.Point(shown.Width * .4, shown.Height * .6), null, new System.Windows.Point()) { Size = new System.Windows.Size(shown.Width * .2, shown.Height * .2) };
					editor.SaveImage(file, 1, shown, new[] { image });
				}
			// The source image is deleted before burning, so the red can only come from the copy
			// stored in each file.
			File.Delete(logo);

			foreach (string file in files)
			{
				Assert.True(editor.PageHasAnnotation(file, 0));
				Assert.True(editor.BurnAnnotations(file));
				using (AtalaImage page = new AtalaImage(file, 0, null))
				using (Bitmap bitmap = page.ToBitmap())
				{
					Color middle = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height * 7 / 10);
					Assert.True(middle.R > 200 && middle.G < 60, file);
				}
			}
		}

		[Fact]
		public void AnnotationsSavedOnPagesOfATiffStayOnEachPage()
		{
			string tif = Samples.Tiff(_folder, "pages.tif", 3);
			AnnoEditor editor = Editor();
			// Saving page 2 before page 1 checks that the later save on page 1 keeps the
			// annotation on page 2; PagesWithAnnotations reports 0-based indices.
			foreach (int page in new[] { 2, 1 })
				using (AtalaImage shown = new AtalaImage(tif, page - 1, null))
					editor.SaveImage(tif, page, shown, new[] { new Atalasoft.Annotate.Wpf.WpfRectangleAnnotation(new System.Windows.Rect(10, 10, 50, 50), new AnnotationBrush(Color.Red), null) });
			Assert.Equal(new[] { 0, 1 }, editor.PagesWithAnnotations(tif));
		}

		[Fact]
		public void AnnotationsOnATurnedPdfPageStayWhereTheyWereSaved()
		{
			string pdf = Samples.Pdf(_folder, "turned.pdf", 3);
			// Turning the first page 90 degrees makes it wider than tall, which the assertion
			// below relies on.
			new FileClient().ProcessPages(new Atalasoft.Imaging.ImageProcessing.Transforms.RotateCommand(90), new[] { new FileFramePair(pdf, 0) }, 300, 300);
			AnnoEditor editor = Editor();
			float w, h;
			using (AtalaImage shown = new AtalaImage(pdf, 0, null))
			{
				w = shown.Width;
				h = shown.Height;
				Assert.True(w > h);
				editor.SaveImage(pdf, 1, shown, new[] { new Atalasoft.Annotate.Wpf.WpfRectangleAnnotation(new System.Windows.Rect(w * .1, h * .2, w * .3, h * .25), new AnnotationBrush(Color.Red), null) });
			}
			using (AnnotateViewer viewer = new AnnotateViewer())
			{
				viewer.Open(pdf, 0, true);
				PointF[] corners = ((ShapeData)((LayerData)viewer.Annotations.Layers[0].Data).Items[0]).Points;
				// The rectangle at 10 percent across, 20 down, 30 wide and 25 high must read back,
				// rounded, with corners at (0.1w, 0.2h) and (0.4w, 0.45h) in the turned page's
				// coordinates.
				Assert.Equal(new[] { w * .1, h * .2, w * .4, h * .45 }.Select(v => Math.Round(v)), corners.SelectMany(p => new[] { Math.Round(p.X), Math.Round(p.Y) }));
			}
			Assert.True(editor.BurnAnnotations(pdf));
			using (AtalaImage page = new AtalaImage(pdf, 0, null))
			using (Bitmap bitmap = page.ToBitmap())
			{
				Func<double, double, Color> at = (x, y) => bitmap.GetPixel((int)(x * bitmap.Width), (int)(y * bitmap.Height));
				// Red inside the rectangle and white below it show that the burn used the same
				// turned coordinates.
				Assert.True(at(.25, .3).R > 200 && at(.25, .3).G < 60);
				Assert.Equal(Color.White.ToArgb(), at(.25, .6).ToArgb());
			}
		}

		[Fact]
		public void ReadsTheBarcodeToRenameTheFile()
		{
			string file = Path.Combine(_folder, "barcode.png");
			ZXing.BarcodeWriter writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.CODE_128, Options = { Width = 400, Height = 120, Margin = 20 } };
			using (Bitmap code = writer.Write("INV/4711"))
				code.Save(file, System.Drawing.Imaging.ImageFormat.Png);
			// An empty type reads any barcode. Naming the matching type still finds it, while
			// another type finds nothing and returns an empty string, as does an image with no
			// barcode.
			string found = new BarcodeAtalasoft("").GetFirstBarcode(file);
			Assert.Equal("INV/4711", found);
			Assert.Equal("INV/4711", new BarcodeAtalasoft("Code 128").GetFirstBarcode(file));
			Assert.Equal("", new BarcodeAtalasoft("QR Code").GetFirstBarcode(file));
			Assert.Equal("", new BarcodeAtalasoft("").GetFirstBarcode(Samples.Image(_folder, "plain.png")));
		}

		[Fact]
		public void FolderSearchFindsNamesInSubfoldersOfTheShownTypes()
		{
			Directory.CreateDirectory(Path.Combine(_folder, "2024"));
			File.WriteAllText(Path.Combine(_folder, "2024", "invoice-17.pdf"), "");
			File.WriteAllText(Path.Combine(_folder, "invoice-18.tif"), "");
			File.WriteAllText(Path.Combine(_folder, "invoice-19.exe"), "");
			File.WriteAllText(Path.Combine(_folder, "receipt.pdf"), "");
			string[] found = Folders.DirSearch(_folder, true, false, false, false, "invoice*")
				.Where(f => !FileTypes.SearchExclude(f, "*.pdf;*.tif")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
			Assert.Equal(new[] { "invoice-17.pdf", "invoice-18.tif" }, found);
			// The anchored pattern names only invoice-17.pdf, which lies in the subfolder, so a
			// search without subfolders is expected to find nothing.
			Assert.Empty(Folders.DirSearch(_folder, false, false, true, false, @"^invoice-1[7]\.pdf$"));
		}

		[Fact]
		public void FavouritesAreSavedAndLoadedAgain()
		{
			Simple.ImageControls.Properties.Settings settings = Simple.ImageControls.Properties.Settings.Default;
			settings.Favorites = new StringCollection { _folder };
			settings.Searches = new StringCollection { "invoice*" };
			settings.ThumbSizeFolder = 120;
			settings.Save();
			settings.Favorites = null;
			settings.ThumbSizeFolder = 50;
			// Reload brings back the saved values over the changes made after Save, and the
			// settings stay saved afterwards.
			settings.Reload();
			Assert.Equal(new[] { _folder }, settings.Favorites.Cast<string>().ToArray());
			Assert.Equal(new[] { "invoice*" }, settings.Searches.Cast<string>().ToArray());
			Assert.Equal(120, settings.ThumbSizeFolder);
		}
	}
}
