using System;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Memory;

namespace Simple.ImageEdit
{
	public static class DarkBackgroundCleaner
	{
		/// <summary>
		/// Grey levels run 0 to 255; a page whose median grey is below 160 counts as dark.
		/// </summary>
		public const int DarkBackgroundLevel = 160;
		public const long MaxPixels = 40000000L;

		private const int ThumbnailWidth = 256;

		/// <summary>How rough the difference between a pixel and its 7-wide neighbourhood along a
		/// row must be for a page to be read as a halftone rather than a smooth photograph.</summary>
		public const double MinHalftoneTexture = 16;

		/// <summary>The share of the page that must end up dark once it is cleaned, for it to be a
		/// page of print at all.</summary>
		public const double MinInkShare = 0.001;

		/// <summary>The largest share of the page that may end up dark once it is cleaned, for it
		/// to be a page of print.</summary>
		public const double MaxInkShare = 0.15;

		public static int BackgroundLevel(AtalaImage img)
		{
			// -1 means no level: the image is too small, under 64 pixels a side, or reading it
			// failed.
			if (img == null || img.Width < 64 || img.Height < 64) return -1;

			AtalaImage thumbnail = null;
			AtalaImage gray = null;
			try
			{
				int thumbnailWidth = Math.Min(ThumbnailWidth, img.Width);
				// The thumbnail keeps the aspect ratio. Example: 2550 x 3300 gives 256 x 331.
				int thumbnailHeight = Math.Max(1, (int)((long)img.Height * thumbnailWidth / img.Width));
				thumbnail = new ResampleCommand(new System.Drawing.Size(thumbnailWidth, thumbnailHeight)).Apply(img).Image;
				gray = (thumbnail.PixelFormat == PixelFormat.Pixel8bppGrayscale) ? thumbnail : thumbnail.GetChangedPixelFormat(PixelFormat.Pixel8bppGrayscale);

				// 256 bins, one per grey level; the constant's value matches by coincidence of
				// size.
				int[] histogram = new int[ThumbnailWidth];
				using (PixelAccessor accessor = gray.PixelMemory.AcquirePixelAccessor())
				{
					// Scanlines may be padded to RowStride; only the first Width bytes are
					// counted.
					byte[] line = new byte[gray.RowStride];
					for (int y = 0; y < gray.Height; y++)
					{
						accessor.GetReadOnlyScanline(y, line);
						for (int x = 0; x < gray.Width; x++) histogram[line[x]]++;
					}
				}
				// The median grey of the thumbnail.
				return Percentile(histogram, gray.Width * gray.Height, 0.5);
			}
			catch
			{
				return -1;
			}
			finally
			{
				// Disposes only images this method made, never the caller's.
				if (gray != null && gray != thumbnail) gray.Dispose();
				if (thumbnail != null && thumbnail != img) thumbnail.Dispose();
			}
		}

		public static bool NeedsCleaning(AtalaImage img)
		{
			int background = BackgroundLevel(img);
			return background >= 0 && background < DarkBackgroundLevel;
		}

		public static AtalaImage CleanForRecognition(AtalaImage img)
		{
			Assessment assessment;
			return CleanForRecognition(img, out assessment);
		}

		public static AtalaImage CleanForRecognition(AtalaImage img, out Assessment assessment)
		{
			assessment = new Assessment();
			assessment.BackgroundLevel = BackgroundLevel(img);
			// A null result with no Declined text means the page is not dark and needs no
			// cleaning.
			if (assessment.BackgroundLevel < 0 || assessment.BackgroundLevel >= DarkBackgroundLevel) return null;
			// The product is taken in long so large pages do not overflow int.
			if ((long)img.Width * img.Height > MaxPixels)
			{
				assessment.Declined = "page too large";
				return null;
			}
			try
			{
				return Clean(img, assessment);
			}
			catch (Exception ex)
			{
				assessment.Declined = ex.Message;
				return null;
			}
		}

		private static AtalaImage Clean(AtalaImage img, Assessment assessment)
		{
			int w = img.Width;
			int h = img.Height;
			byte[] px = ReadGray(img);

			//a halftone's dot shaping survives the dark background and gives it a short-scale
			//high-frequency texture. A photograph - the main other dark page - has almost none
			assessment.Texture = HalftoneTexture(px, w, h);
			if (assessment.Texture < MinHalftoneTexture)
			{
				assessment.Declined = "dark but not a halftone (a photograph or shading)";
				return null;
			}

			//1. smooth the page with three passes of a box blur. The blur radius is kept well below
			//a character's height so print edges stay crisp
			double res = img.Resolution.X > 0 ? img.Resolution.X : 300;
			// The blur radius scales with resolution: 2 pixels at 300 dpi, 4 at 600, at least 1.
			int r = Math.Max(1, (int)Math.Round(2 * res / 300));
			byte[] background = new byte[px.Length];
			// Three box passes approximate a Gaussian blur. Each pass blurs rows into the scratch
			// buffer and columns back into px, so px ends up holding the result.
			for (int pass = 0; pass < 3; pass++)
			{
				BoxBlurRows(px, background, w, h, r);
				BoxBlurColumns(background, px, w, h, r);
			}
			background = null;

			//2. the background is normalised to a smooth surface interpolated between the
			//median-filtered averages of 16-pixel cells
			int cell = 16;
			// Edge pixels past the last whole cell join the last cell; a page under 16 pixels gets
			// a single cell.
			int cw = Math.Max(1, w / cell);
			int ch = Math.Max(1, h / cell);
			// The 7 x 7 median over cells removes print so the cell levels follow the background
			// alone.
			float[] level = MedianFilter(CellAverages(px, w, h, cell, cw, ch), cw, ch, 3);
			int[] histogram = new int[ThumbnailWidth];
			for (int y = 0; y < h; y++)
			{
				// Cell centres sit at (i + 0.5) * 16. Clamping to the first and last centre holds
				// the level flat at the page edges.
				float cy = System.Math.Max(0f, System.Math.Min((float)(ch - 1), (y + 0.5f) / cell - 0.5f));
				int y0 = (int)cy;
				int y1 = System.Math.Min(ch - 1, y0 + 1);
				float wy = cy - y0;
				int row = y * w;
				for (int x = 0; x < w; x++)
				{
					float cx = System.Math.Max(0f, System.Math.Min((float)(cw - 1), (x + 0.5f) / cell - 0.5f));
					int x0 = (int)cx;
					int x1 = System.Math.Min(cw - 1, x0 + 1);
					float wx = cx - x0;
					float bg = (level[y0 * cw + x0] * (1 - wx) + level[y0 * cw + x1] * wx) * (1 - wy)
							 + (level[y1 * cw + x0] * (1 - wx) + level[y1 * cw + x1] * wx) * wy;
					// Division by the local background maps it to 255. Example: a pixel of 60 on a
					// background of 120 becomes 127. The divisor is at least 1 to avoid dividing
					// by zero.
					int v = (int)(px[row + x] * 255f / System.Math.Max(bg, 1f));
					if (v > 255) v = 255;
					px[row + x] = (byte)v;
					histogram[v]++;
				}
			}

			//3. the background is flat now, so a global threshold between paper and ink is safe
			int t = Otsu(histogram);
			//the dark share of the page, measured off the result before it becomes a bitmap
			long dark = 0;
			// Levels up to and including t are ink, which matches the bitmap test px > t for
			// paper.
			for (int i = 0; i <= t; i++) dark += histogram[i];
			assessment.InkShare = (double)dark / px.Length;
			if (assessment.InkShare < MinInkShare)
			{
				assessment.Declined = "nothing left to read once cleaned (light print on a dark page)";
				return null;
			}
			if (assessment.InkShare > MaxInkShare)
			{
				assessment.Declined = "too much left dark once cleaned to be a page of print";
				return null;
			}

			AtalaImage cleaned = new AtalaImage(w, h, PixelFormat.Pixel8bppGrayscale);
			try
			{
				using (PixelAccessor a = cleaned.PixelMemory.AcquirePixelAccessor())
				{
					for (int y = 0; y < h; y++)
					{
						byte[] line = a.AcquireScanline(y);
						int row = y * w;
						// The output has only two levels: 0 for ink, 255 for paper.
						for (int x = 0; x < w; x++) line[x] = px[row + x] > t ? (byte)255 : (byte)0;
						a.ReleaseScanline();
					}
				}
				cleaned.Resolution = img.Resolution;
				return cleaned;
			}
			catch
			{
				cleaned.Dispose();
				throw;
			}
		}

		/// <summary>Mean absolute difference, in grey levels, between each pixel and the average of
		/// the 7 pixels centred on it along its row, taken on every 4th row. A halftone's dot
		/// shaping gives it a short-scale high-frequency texture; blur, compression and gradients
		/// do not, so this separates a dark halftone from a genuinely dark photograph or a shadow.</summary>
		private static double HalftoneTexture(byte[] px, int w, int h)
		{
			long total = 0;
			long count = 0;
			const int gap = 3; //3 to either side of each pixel: 7 wide in all
			for (int y = 0; y < h; y += 4)
			{
				int row = y * w;
				int sum = 0; //the window covers [x - gap, x + gap]
				// The window is primed with pixels 0 to 6, centred on x = 3.
				for (int i = 0; i < gap * 2 + 1 && i < w; i++) sum += px[row + i];
				// Stops one short so that x + gap + 1 stays inside the row.
				for (int x = gap; x < w - gap - 1; x++)
				{
					// Compares 7 times the pixel with the window sum, which avoids a division per
					// pixel. The total is divided by 7 at the end.
					total += System.Math.Abs(px[row + x] * (gap * 2 + 1) - sum);
					count++;
					sum += px[row + x + gap + 1] - px[row + x - gap];
				}
			}
			return count == 0 ? 0 : (double)total / count / (2 * gap + 1);
		}

		private static byte[] ReadGray(AtalaImage img)
		{
			AtalaImage gray = (img.PixelFormat == PixelFormat.Pixel8bppGrayscale) ? img : img.GetChangedPixelFormat(PixelFormat.Pixel8bppGrayscale);
			try
			{
				int w = gray.Width;
				int h = gray.Height;
				// Packed with no row padding, indexed as y * w + x.
				byte[] px = new byte[w * h];
				byte[] line = new byte[gray.RowStride];
				using (PixelAccessor a = gray.PixelMemory.AcquirePixelAccessor())
				{
					for (int y = 0; y < h; y++)
					{
						a.GetReadOnlyScanline(y, line);
						Buffer.BlockCopy(line, 0, px, y * w, w);
					}
				}
				return px;
			}
			finally
			{
				if (gray != img) gray.Dispose();
			}
		}

		// ------------------------------------------------------------------ box blur

		private static void BoxBlurRows(byte[] src, byte[] dst, int w, int h, int r)
		{
			for (int y = 0; y < h; y++)
			{
				int row = y * w;
				int sum = 0;
				// Edge pixels are repeated beyond the row ends.
				for (int i = -r; i <= r; i++) sum += src[row + Clamp(i, w)];
				for (int x = 0; x < w; x++)
				{
					// Integer division truncates, so every pass darkens by up to one level.
					dst[row + x] = (byte)(sum / (2 * r + 1));
					sum += src[row + Clamp(x + r + 1, w)] - src[row + Clamp(x - r, w)];
				}
			}
		}

		private static void BoxBlurColumns(byte[] src, byte[] dst, int w, int h, int r)
		{
			for (int x = 0; x < w; x++)
			{
				int sum = 0;
				for (int i = -r; i <= r; i++) sum += src[Clamp(i, h) * w + x];
				for (int y = 0; y < h; y++)
				{
					dst[y * w + x] = (byte)(sum / (2 * r + 1));
					sum += src[Clamp(y + r + 1, h) * w + x] - src[Clamp(y - r, h) * w + x];
				}
			}
		}

		private static int Clamp(int i, int n)
		{
			return i < 0 ? 0 : (i < n ? i : n - 1);
		}

		/// <summary>The average grey of each cell.</summary>
		private static float[] CellAverages(byte[] px, int w, int h, int cell, int cw, int ch)
		{
			long[] sum = new long[cw * ch];
			int[] count = new int[cw * ch];
			for (int y = 0; y < h; y++)
			{
				int cy = System.Math.Min(ch - 1, y / cell);
				int row = y * w;
				for (int x = 0; x < w; x++)
				{
					int c = cy * cw + System.Math.Min(cw - 1, x / cell);
					sum[c] += px[row + x];
					count[c]++;
				}
			}
			float[] avg = new float[cw * ch];
			// A cell with no pixels reads as white.
			for (int i = 0; i < avg.Length; i++) avg[i] = count[i] > 0 ? (float)sum[i] / count[i] : 255;
			return avg;
		}

		private static float[] MedianFilter(float[] src, int w, int h, int r)
		{
			float[] dst = new float[src.Length];
			float[] window = new float[(2 * r + 1) * (2 * r + 1)];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int n = 0;
					for (int dy = -r; dy <= r; dy++)
						for (int dx = -r; dx <= r; dx++)
							window[n++] = src[Clamp(y + dy, h) * w + Clamp(x + dx, w)];
					Array.Sort(window, 0, n);
					// The middle of the sorted window; it always holds (2r+1)^2 values, an odd
					// count.
					dst[y * w + x] = window[n / 2];
				}
			return dst;
		}

		// ------------------------------------------------------------------ thresholding

		private static int Otsu(int[] hist)
		{
			long total = 0;
			double sum = 0;
			for (int i = 0; i < ThumbnailWidth; i++)
			{
				total += hist[i];
				sum += (double)i * hist[i];
			}
			double sumB = 0;
			long weightB = 0;
			double best = -1;
			int threshold = 127;
			for (int t = 0; t < ThumbnailWidth; t++)
			{
				weightB += hist[t];
				if (weightB == 0) continue;
				long weightF = total - weightB;
				// Once every pixel is in the background class, no split is left to test.
				if (weightF == 0) break;
				sumB += (double)t * hist[t];
				double meanB = sumB / weightB;
				double meanF = (sum - sumB) / weightF;
				// Otsu's between-class variance; the t that maximises it is the threshold. 127
				// stays only if the histogram is empty.
				double between = (double)weightB * weightF * (meanB - meanF) * (meanB - meanF);
				if (between > best)
				{
					best = between;
					threshold = t;
				}
			}
			return threshold;
		}

		private static int Percentile(int[] hist, int count, double fraction)
		{
			// Returns the first level whose running count passes the fraction of pixels. For 0.5
			// on 100 pixels, that is the level that holds the 51st pixel.
			long target = (long)(count * fraction);
			long sum = 0;
			for (int i = 0; i < ThumbnailWidth; i++)
			{
				sum += hist[i];
				if (sum > target) return i;
			}
			return 255;
		}

		public sealed class Assessment
		{
			/// <summary>
			/// -1 marks a measure not yet taken.
			/// </summary>
			public int BackgroundLevel = -1;
			public double Texture = -1;
			public double InkShare = -1;
			public string Declined;

			public bool WasDark
			{
				get { return BackgroundLevel >= 0 && BackgroundLevel < DarkBackgroundLevel; }
			}

			public override string ToString()
			{
				return string.Format("background {0}, halftone texture {1:0.0}, ink {2:0.0%}{3}",
					BackgroundLevel, Texture, InkShare < 0 ? 0d : InkShare,
					Declined == null ? "" : " - left as it is: " + Declined);
			}
		}
	}
}
