// Stand-in for Atalasoft DotImage's PDF text extraction (Atalasoft.Pdf.TextExtract) and its
// QuadrilateralF (Atalasoft.Utils.Geometry): the page text and each character's box read with PdfPig.
// Spaces between words and line ends are generated from the letters' positions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Utils.Geometry;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace Atalasoft.Utils.Geometry
{
	public struct QuadrilateralF
	{
		public QuadrilateralF(PointF point1, PointF point2, PointF point3, PointF point4) { Point1 = point1; Point2 = point2; Point3 = point3; Point4 = point4; }
		internal QuadrilateralF(RectangleF r) : this(new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom)) { }

		public PointF Point1 { get; }
		public PointF Point2 { get; }
		public PointF Point3 { get; }
		public PointF Point4 { get; }

		public RectangleF Bounds
		{
			get
			{
				float left = Math.Min(Math.Min(Point1.X, Point2.X), Math.Min(Point3.X, Point4.X)), right = Math.Max(Math.Max(Point1.X, Point2.X), Math.Max(Point3.X, Point4.X));
				float top = Math.Min(Math.Min(Point1.Y, Point2.Y), Math.Min(Point3.Y, Point4.Y)), bottom = Math.Max(Math.Max(Point1.Y, Point2.Y), Math.Max(Point3.Y, Point4.Y));
				return new RectangleF(left, top, right - left, bottom - top);
			}
		}
	}
}

namespace Atalasoft.Pdf.TextExtract
{
	public class PdfTextDocument : IDisposable
	{
		private readonly PigDocument _doc;

		public PdfTextDocument(Stream stream) : this(ImageDecoder.AllBytes(stream), null) { }
		public PdfTextDocument(string file, string password) : this(PdfDoc.PdfSupport.Read(file), password) { }

		private PdfTextDocument(byte[] bytes, string password)
		{
			_doc = Imaging.Codec.Pdf.PdfRasterizer.Open(bytes, password);
			OutputLineEnd = true;
		}

		/// <summary>Whether line ends come out as a new line (true) or a space.</summary>
		public bool OutputLineEnd { get; set; }
		public int PageCount { get { return _doc.NumberOfPages; } }

		public PdfTextPage GetPage(int index) { return new PdfTextPage(_doc.GetPage(index + 1), OutputLineEnd); }

		public StreamReader GetPdfTextReader()
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < PageCount; i++)
			{
				PdfTextPage page = GetPage(i);
				if (i > 0) text.Append(Environment.NewLine);
				text.Append(page.GetText(0, page.CharCount));
			}
			return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())), Encoding.UTF8);
		}

		public void Dispose() { _doc.Dispose(); }
	}

	public class PdfTextSegment
	{
		internal PdfTextSegment(int index, int count) { Index = index; Count = count; }
		public int Index { get; }
		public int Count { get; }
	}

	/// <summary>A page's characters in reading order, each with its box in PDF units (origin bottom left).</summary>
	public class PdfTextPage : IDisposable
	{
		private readonly StringBuilder _text = new StringBuilder();
		private readonly List<RectangleF> _boxes = new List<RectangleF>();
		private readonly List<bool> _generated = new List<bool>();

		internal PdfTextPage(UglyToad.PdfPig.Content.Page page, bool lineEnds)
		{
			Width = (float)page.Width;
			Height = (float)page.Height;
			UglyToad.PdfPig.Content.Letter last = null;
			foreach (UglyToad.PdfPig.Content.Letter letter in page.Letters)
			{
				RectangleF box = new RectangleF((float)letter.GlyphRectangle.Left, (float)letter.GlyphRectangle.Bottom, (float)letter.GlyphRectangle.Width, (float)letter.GlyphRectangle.Height);
				if (last != null && !string.IsNullOrWhiteSpace(letter.Value) && !char.IsWhiteSpace(_text[_text.Length - 1]))
				{
					double size = Math.Max(1, Math.Max(last.PointSize, letter.PointSize));
					double rise = Math.Abs(letter.StartBaseLine.Y - last.StartBaseLine.Y), gap = letter.StartBaseLine.X - last.EndBaseLine.X;
					if (rise > size / 2 || gap < -size) Add(lineEnds ? "\n" : " ", RectangleF.Empty, true);
					else if (gap > size * 0.2) Add(" ", RectangleF.Empty, true);
				}
				Add(letter.Value, box, false);
				last = letter;
			}
		}

		private void Add(string text, RectangleF box, bool generated)
		{
			foreach (char c in text)
			{
				_text.Append(c);
				_boxes.Add(box);
				_generated.Add(generated);
			}
		}

		public float Width { get; }
		public float Height { get; }
		public int CharCount { get { return _text.Length; } }

		public char CharAt(int index) { return _text[index]; }
		public bool CharIsGenerated(int index) { return _generated[index]; }
		public string GetText(int start, int count) { return _text.ToString(start, count); }
		public QuadrilateralF CharBox(int index) { return new QuadrilateralF(_boxes[index]); }

		/// <summary>One box per run of the characters that stays on one line.</summary>
		public QuadrilateralF[] GetBoxes(int index, int count)
		{
			List<QuadrilateralF> boxes = new List<QuadrilateralF>();
			RectangleF? run = null;
			for (int i = index; i < index + count; i++)
			{
				if (_text[i] == '\n') { if (run.HasValue) boxes.Add(new QuadrilateralF(run.Value)); run = null; continue; }
				if (_generated[i] || _boxes[i].IsEmpty) continue;
				run = run.HasValue ? RectangleF.Union(run.Value, _boxes[i]) : _boxes[i];
			}
			if (run.HasValue) boxes.Add(new QuadrilateralF(run.Value));
			return boxes.ToArray();
		}

		/// <summary>The words (runs between generated spaces and line ends) whose boxes meet the area.</summary>
		public IEnumerable<PdfTextSegment> GetBoundedTextSegments(RectangleF area)
		{
			int start = -1;
			for (int i = 0; i <= _text.Length; i++)
			{
				bool gap = i == _text.Length || _generated[i] || char.IsWhiteSpace(_text[i]);
				if (!gap && start < 0) start = i;
				if (gap && start >= 0)
				{
					if (Enumerable.Range(start, i - start).Any(c => _boxes[c].IntersectsWith(area))) yield return new PdfTextSegment(start, i - start);
					start = -1;
				}
			}
		}

		/// <summary>PDF units (origin bottom left) to pixels at the resolution (origin top left).</summary>
		public QuadrilateralF ConvertPdfUnitsToPixels(QuadrilateralF quad, Dpi resolution)
		{
			Func<PointF, PointF> convert = p => new PointF((float)(p.X * resolution.X / 72), (float)((Height - p.Y) * resolution.Y / 72));
			return new QuadrilateralF(convert(quad.Point1), convert(quad.Point2), convert(quad.Point3), convert(quad.Point4));
		}

		public void Dispose() { }
	}
}
