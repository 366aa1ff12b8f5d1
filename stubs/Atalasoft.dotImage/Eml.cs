// Stand-in for Atalasoft DotImage's e-mail decoder (Atalasoft.dotImage.CommonDecoders): a message
// (.eml, RFC 822) reads as one letter-sized page at 96 dpi with the message's text, as stored,
// drawn top down; MIME parts, HTML and attachments are not rendered.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

namespace Atalasoft.dotImage.CommonDecoders
{
	public class EmlDecoder : MultiFramedImageDecoder
	{
		private static readonly Size Page = new Size(816, 1056);

		/// <summary>A message starts with header lines ("Name: value").</summary>
		public override bool IsValidFormat(Stream stream)
		{
			string head = Encoding.ASCII.GetString(Head(stream, 1024));
			int colon = head.IndexOf(':'), end = head.IndexOf('\n');
			return colon > 0 && (end < 0 || colon < end) && head.Substring(0, colon).IndexOf(' ') < 0;
		}

		public override int GetFrameCount(Stream stream) { return 1; }
		public override ImageInfo GetImageInfo(Stream stream) { return GetImageInfo(stream, 0); }
		public override ImageInfo GetImageInfo(Stream stream, int frameIndex) { return new ImageInfo(Page, 24, new Dpi(96, 96), 1); }
		public override AtalaImage Read(Stream stream, ProgressEventHandler progress) { return Read(stream, 0, progress); }

		public override AtalaImage Read(Stream stream, int frameIndex, ProgressEventHandler progress)
		{
			string text = Encoding.UTF8.GetString(AllBytes(stream));
			using (Bitmap bitmap = new Bitmap(Page.Width, Page.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				using (Font font = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel))
				{
					g.Clear(Color.White);
					g.DrawString(text, font, Brushes.Black, new RectangleF(48, 48, Page.Width - 96, Page.Height - 96));
				}
				AtalaImage image = AtalaImage.FromBitmap(bitmap, true);
				image.Resolution = new Dpi(96, 96);
				return image;
			}
		}
	}
}
