using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Images;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Repair;
using Atalasoft.dotImage.PdfDoc.Bridge;

namespace Simple.ImageEdit
{
	/// <summary>
	/// Applies a pixel-level image command to the whole-page image of a scanned PDF page and puts the
	/// result back inside the PDF itself: the cleaned image replaces the page's entry in the document's
	/// <c>Resources.Images</c> collection, so the text layer, bookmarks, links, annotations and page
	/// geometry are left alone.
	///
	/// <see cref="TrySplit"/> separates the lossless 90-degree rotations of a command from the operations
	/// that are baked into the pixels (despeckle, dewhorl, borderfill, redeye...). Operations that would
	/// change a page's size or content geometry (cropping, flipping, shearing, free rotation,
	/// perspective...) are refused. Pages are processed one at a time.
	/// </summary>
	public static class PdfPageCleanup
	{
		/// <summary>
		/// Splits <paramref name="command"/> into a rotation in degrees (<paramref name="rotation"/>)
		/// plus a pixel-level command, flattening any composite first. Returns false when the command
		/// contains an operation that a plain page-content edit cannot represent.
		/// </summary>
		public static bool TrySplit( ImageCommand command, out ImageCommand pixelCommand, out int rotation )
		{
			pixelCommand = null;
			rotation = 0;
			if( command == null )
				return false;

			List<ImageCommand> pixel = new List<ImageCommand>();
			if( !Collect( command, pixel, ref rotation ) )
				return false;
			// Rotations add up before normalising, so 90 + 90 + 270 gives 450, which wraps to 90;
			// -90 becomes 270. A net 0 or 360 leaves rotation 0.
			rotation %= 360;
			if( rotation < 0 )
				rotation += 360;

			// A lone non-composite command is handed back as it is. Anything that came from a
			// composite is rebuilt flat, so nested composites never reach the pixel step.
			if( pixel.Count == 1 && !( command is CompositeCommand ) )
				pixelCommand = pixel[ 0 ];
			else if( pixel.Count > 0 )
			{
				CompositeCommand composite = new CompositeCommand();
				foreach( ImageCommand c in pixel )
					composite.Commands.Add( c );
				// Without this the composite could refuse pixel formats that its children would
				// have accepted.
				composite.ApplyToAnyPixelFormat = true;
				pixelCommand = composite;
			}

			return true;
		}

		/// <summary>
		/// Flattens <paramref name="command"/>'s composites and sorts each operation into a rotation
		/// (returned in degrees) or a command to bake into the pixels. Returns false when the tree holds
		/// an operation that is neither -- cropping, flipping, mirroring, shearing, free rotation or
		/// perspective.
		/// </summary>
		private static bool Collect( ImageCommand command, List<ImageCommand> keep, ref int rotation )
		{
			CompositeCommand composite = command as CompositeCommand;
			if( composite != null )
			{
				foreach( ImageCommand child in composite.Commands )
				{
					if( !Collect( child, keep, ref rotation ) )
						return false;
				}
				return true;
			}

			RotateCommand rotate = command as RotateCommand;
			if( rotate != null )
			{
				double angle = rotate.Angle;
				// Only multiples of 90 within 0.001 degree count as lossless. An angle of 45 or
				// 89.5 rejects the whole command.
				if( Math.Abs( angle - ( Math.Round( angle / 90.0 ) * 90.0 ) ) > 0.001 )
					return false;
				rotation += (int)Math.Round( angle );
				return true;
			}

			// Everything else is classified by type name: geometry-changing commands are refused.
			string typeName = command.GetType().Name;
			// RotateCommand was already handled above, so a match on "Rotate" here only catches
			// other rotation types, such as free or skew rotation.
			if( typeName.IndexOf( "Crop", StringComparison.OrdinalIgnoreCase ) >= 0
				|| typeName.IndexOf( "Flip", StringComparison.OrdinalIgnoreCase ) >= 0
				|| typeName.IndexOf( "Mirror", StringComparison.OrdinalIgnoreCase ) >= 0
				|| typeName.IndexOf( "Shear", StringComparison.OrdinalIgnoreCase ) >= 0
				|| typeName.IndexOf( "Rotate", StringComparison.OrdinalIgnoreCase ) >= 0
				|| typeName.IndexOf( "Perspective", StringComparison.OrdinalIgnoreCase ) >= 0 )
				return false;

			keep.Add( command );
			return true;
		}

		/// <summary>
		/// Counts for one run. Processed counts distinct images cleaned, so a shared image counts
		/// once even when later pages paint it.
		/// </summary>
		public sealed class Result
		{
			public int Processed;
			/// <summary>Pages without a whole-page image -- content edits do not apply there, so they
			/// are reported and left alone.</summary>
			public int SkippedNative;
			/// <summary>Image pages whose image could not be replaced in place (logged).</summary>
			public int SkippedOther;
		}

		/// <summary>The resolution at which a page image is decoded for cleanup.</summary>
		private const double ExtractResolution = 300.0;

		/// <summary>
		/// Applies the whole of <paramref name="command"/> to the chosen pages of <paramref name="sourceFile"/>
		/// and writes the result to <paramref name="destFile"/>.
		/// </summary>
		/// <param name="pages">Zero-based indices to process; null = every page.</param>
		/// <param name="pageDone">Called after each page is processed; returning true stops early.
		/// Pages not reached are copied through untouched.</param>
		public static Result Process( string sourceFile, string destFile, ImageCommand command, int[] pages,
			System.Security.SecureString password, RepairOptions repairOptions, Func<bool> pageDone, Action<string> log )
		{
			Result result = new Result();

			using( FileStream inFile = new FileStream( sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read ) )
			{
				PdfGeneratedDocument doc;
				try
				{
					// The input stream must stay open for the whole save -- pages whose images are left
					// unchanged are still copied from it. Dispose order is document-then-stream.
					doc = new PdfGeneratedDocument( inFile, password, password, true, null, repairOptions );
				}
				catch( Exception ex )
				{
					Log( log, String.Format( "Cannot open {0} for in-place cleanup: {1}", sourceFile, ex.Message ) );
					// Null, not an empty Result, tells the caller that nothing was written to
					// destFile.
					return null;
				}

				using( doc )
				{
					// The source PDF's own image codec per channel count and bit depth: cleaned images are
					// written back with the same codec their original used.
					Dictionary<int, PdfImageCodec> originalCodecs = new Dictionary<int, PdfImageCodec>();
					// The dictionary starts empty and is filled as pages are visited. The selector
					// reads it later, when Save encodes the replacements.
					EnsureCompressor( doc, originalCodecs );
					HashSet<int> wanted = pages == null ? null : new HashSet<int>( pages );

					// A shared image (the same resource painted on several pages) is cleaned once.
					HashSet<string> cleanedImages = new HashSet<string>( StringComparer.Ordinal );
					// Cleaned images stay alive until the save has encoded them.
					List<AtalaImage> cleanedPixels = new List<AtalaImage>();

					// The loop walks document order, not the order of the pages array, and indices
					// outside the document are ignored.
					for( int p = 0; p < doc.Pages.Count; p++ )
					{
						if( wanted == null || wanted.Contains( p ) )
						{
							PdfGeneratedPage page = doc.Pages[ p ] as PdfGeneratedPage;
							if( page == null )
							{
								Log( log, String.Format( "Page {0} could not be read as a PDF page -- left unchanged.", p + 1 ) );
								result.SkippedOther++;
							}
							else
							{
								string imageName;
								PdfImageResource container;
								if( !PdfPageInspector.TryFindPageImage( doc, page, out imageName, out container ) )
								{
									Log( log, String.Format( "Page {0} is not a scanned image -- skipping image cleanup.", p + 1 ) );
									result.SkippedNative++;
								}
								else if( cleanedImages.Contains( imageName ) || container.ImageProvider == null || container.ImageProvider.HasMask )
								{
									Log( log, String.Format( "Page {0} image cannot be replaced in place -- left unchanged.", p + 1 ) );
									result.SkippedOther++;
								}
								else
								{
									PdfImageInformation info = container.ImageInfo;
									if( info != null && info.Compression != null )
										originalCodecs[ DepthKey( info ) ] = info.Compression.Codec;
									try
									{
										AtalaImage cleaned = CleanImage( container, command, page );
										cleanedPixels.Add( cleaned );
										{
											PdfImageResource replacement = doc.Resources.Images.FromImage( cleaned );
											// Remove, then Add under the same name, keeps every
											// page reference to that name valid.
											doc.Resources.Images.Remove( imageName );
											doc.Resources.Images.Add( imageName, replacement );
										}
										cleanedImages.Add( imageName );
										result.Processed++;
									}
									catch( Exception ex )
									{
										Log( log, String.Format( "Page {0} image cleanup failed -- left unchanged: {1}", p + 1, ex.Message ) );
										result.SkippedOther++;
									}
								}
							}

							// The callback only runs for pages that were asked for. Save still
							// runs after an early stop, so the rest of the document is copied
							// through.
							if( pageDone != null && pageDone() )
								break;
						}
					}

					// This must happen while inFile is still open, because unchanged content is
					// read from it during the save.
					try
					{
						doc.Save( destFile );
					}
					finally
					{
						foreach( AtalaImage img in cleanedPixels )
							img.Dispose();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Puts a dotImage compressor (with JPEG 2000 and, when available, JBIG2 encoders) first in the
		/// document's compressor list and installs a selector that writes each cleaned image with the
		/// codec of its original of the same channel count and bit depth, falling back to the previous
		/// selector or a default choice.
		/// </summary>
		private static void EnsureCompressor( PdfGeneratedDocument doc, Dictionary<int, PdfImageCodec> originalCodecs )
		{
			PdfImageManager images = doc.Resources.Images;
			// Index 0 puts this compressor ahead of the ones already in the list, so its JPEG 2000
			// and JBIG2 encoders are tried first. A null JBIG2 encoder is passed when the assembly
			// cannot be loaded.
			images.Compressors.Insert( 0, new AtalaImageCompressor(
				new Atalasoft.Imaging.Codec.Jpeg2000.Jpeg2000Encoder(), CreateJbig2Encoder() ) );

			PdfImageCompressionSelector fallback = images.CompressionSelector;
			images.CompressionSelector = delegate( IList<PdfImageCodec> codecs, PdfImageInformation info )
			{
				PdfImageCodec original;
				// The original codec is used only if it is among the codecs offered for this
				// image. Otherwise the fallback selector decides.
				if( info != null && originalCodecs.TryGetValue( DepthKey( info ), out original )
					&& codecs.Contains( original ) )
				{
					PdfImageCompression compression = CreateCompression( original );
					if( compression != null )
						return compression;
				}
				if( fallback != null )
					return fallback( codecs, info );
				// Default: CCITT-4 for 1-bit, DCT otherwise, then Flate, then the first offered codec.
				foreach( PdfImageCodec codec in info != null && info.Channels == 1 && info.BitsPerChannel == 1
					? new[] { PdfImageCodec.CCITTFaxGroup4, PdfImageCodec.Flate }
					: new[] { PdfImageCodec.Dct, PdfImageCodec.Flate } )
				{
					if( codecs.Contains( codec ) )
						return CreateCompression( codec );
				}
				// An empty offer list still gets Flate.
				return CreateCompression( codecs.Count > 0 ? codecs[ 0 ] : PdfImageCodec.Flate );
			};
		}

		private static int DepthKey( PdfImageInformation info )
		{
			// Channel count times 100 plus bits per channel: 1 channel at 8 bits gives 108, 3
			// channels at 8 bits gives 308.
			return info.Channels * 100 + info.BitsPerChannel;
		}

		private static PdfImageCompression CreateCompression( PdfImageCodec codec )
		{
			switch( codec )
			{
				case PdfImageCodec.Jbig2: return new PdfJbig2ImageCompression();
				case PdfImageCodec.CCITTFaxGroup4: return new PdfCCITTGroup4ImageCompression();
				case PdfImageCodec.Dct: return new PdfDctImageCompression();
				case PdfImageCodec.Jpx: return new PdfJpxImageCompression();
				case PdfImageCodec.Flate: return new PdfFlateImageCompression();
				case PdfImageCodec.Lzw: return new PdfLzwImageCompression();
				case PdfImageCodec.RunLength: return new PdfRunLengthImageCompression();
				case PdfImageCodec.Uncompressed: return new PdfNoneImageCompression();
				// Null makes the selector move on to the fallback chain.
				default: return null;
			}
		}

		private static ImageEncoder CreateJbig2Encoder()
		{
			try
			{
				// Loaded by name at run time, so a missing JBIG2 assembly gives null instead of a
				// load failure.
				Type type = Type.GetType( "Atalasoft.Imaging.Codec.Jbig2.Jb2Encoder, Atalasoft.dotImage.Jbig2", false );
				return type == null ? null : Activator.CreateInstance( type ) as ImageEncoder;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Decodes the page's image resource, sets its resolution from the page size, restores the
		/// source's pixel format where needed, and bakes the command into the pixels.
		/// </summary>
		private static AtalaImage CleanImage( PdfImageResource res, ImageCommand command, PdfGeneratedPage page )
		{
			PdfImageInformation info = res.ImageInfo;

			AtalaImage image = DecodeResource( res );
			// Derive the scan's DPI from its pixel dimensions and the PDF point size so the command
			// keys off the real scan resolution.
			double pageWidth = page.MediaBox.Width;
			double pageHeight = page.MediaBox.Height;
			if( pageWidth > 0.0 && pageHeight > 0.0 )
				image.Resolution = new Dpi( image.Width / ( pageWidth / 72.0 ),
					image.Height / ( pageHeight / 72.0 ), ResolutionUnit.DotsPerInch );

			// A 1-bit source is flattened back to plain black/white so it packs into its original codec.
			if( info != null && info.Channels == 1 && info.BitsPerChannel == 1 && image.PixelFormat != PixelFormat.Pixel1bppIndexed )
			{
				// The threshold method is fixed here, so a grayscale decode of a 1-bit source is
				// cut back to pure black and white before the command runs.
				BinarizeCommand flatten = new BinarizeCommand( BinarizeMethod.Threshold );
				flatten.ApplyToAnyPixelFormat = true;
				AtalaImage flat = flatten.Apply( image ).Image;
				if( flat != null && !object.ReferenceEquals( image, flat ) )
				{
					image.Dispose();
					image = flat;
				}
			}
			// A single-channel grayscale source without real colour goes back to 8-bit grayscale
			// instead of being written as RGB.
			else if( info != null && info.Channels == 1 && info.BitsPerChannel == 8 && image.PixelFormat != PixelFormat.Pixel8bppGrayscale && !HasColor( image ) )
			{
				image = Replace( image, image.GetChangedPixelFormat( PixelFormat.Pixel8bppGrayscale ) );
			}

			// The command is applied with the image's resolution rounded to whole DPI.
			if( command != null )
			{
				// Fractional DPI is rounded, so 299.6 is applied as 300.
				int resolutionX = (int)Math.Round( image.Resolution.X );
				int resolutionY = (int)Math.Round( image.Resolution.Y );
				image = Replace( image, AtaFunctions.ApplyCommand( command, image, false, resolutionX, resolutionY ) );
			}

			return image;
		}

		private static AtalaImage Replace( AtalaImage old, AtalaImage next )
		{
			// The input is disposed only when a different, non-null image comes back. A null
			// result keeps the old image.
			if( next != null && !object.ReferenceEquals( old, next ) )
			{
				old.Dispose();
				return next;
			}
			return old;
		}

		/// <summary>
		/// True when the image has colour pixels, tested with the library's colour extractor.
		/// On failure it answers true -- a colour image must never lose its chroma because the test
		/// could not run.
		/// </summary>
		internal static bool HasColor( AtalaImage image )
		{
			try
			{
				ColorExtractionCommand extract = new ColorExtractionCommand();
				extract.ApplyToAnyPixelFormat = true;
				ColorExtractionResults results = extract.Apply( image ) as ColorExtractionResults;
				return results == null || results.HasColor;
			}
			catch( Exception )
			{
				return true;
			}
		}


		/// <summary>
		/// Renders a page's image resource to an AtalaImage by placing it on a throwaway one-page
		/// document, saving that, and decoding it back. The page is sized in points so that rendering
		/// at 300 DPI yields the image's own pixel dimensions.
		/// </summary>
		private static AtalaImage DecodeResource( PdfImageResource res )
		{
			PdfImageInformation info = res.ImageInfo;
			// Example: 2550 pixels at 300 DPI gives 2550 * 72 / 300 = 612 points, so rendering at
			// 300 DPI brings back 2550 pixels.
			double pointWidth = info.Width * 72.0 / ExtractResolution;
			double pointHeight = info.Height * 72.0 / ExtractResolution;

			using( MemoryStream ms = new MemoryStream() )
			{
				using( PdfGeneratedDocument temp = new PdfGeneratedDocument() )
				{
					temp.Resources.Images.Add( "SimpleCleanupImage", res );
					try
					{
						PdfGeneratedPage tempPage = new PdfGeneratedPage( pointWidth, pointHeight );
						tempPage.DrawingList.Add( new PdfImageShape( "SimpleCleanupImage",
							new PdfBounds( 0, 0, pointWidth, pointHeight ) ) );
						temp.Pages.Add( tempPage );
						temp.Save( ms );
					}
					finally
					{
						// The resource belongs to the source document; detach it before the throwaway one is disposed.
						temp.Resources.Images.Remove( "SimpleCleanupImage" );
					}
				}
				// The stream is rewound before decoding, because the save left its position at the
				// end.
				ms.Position = 0;

				PdfDecoder decoder = new PdfDecoder();
				// Keep the 300 DPI the dimensions depend on unless that would exceed the memory
				// budget -- very large pages clamp it.
				decoder.Resolution = ImageMemoryBudget.ClampRenderResolution(
					(int)ExtractResolution, pointWidth, pointHeight, 24 );
				decoder.RenderSettings = new RenderSettings();
				// Only the image itself is rendered, never annotations.
				decoder.RenderSettings.AnnotationSettings = AnnotationRenderSettings.None;
				return decoder.Read( ms, 0, null );
			}
		}

		private static void Log( Action<string> log, string message )
		{
			if( log != null )
			{
				// A failing logger must not abort processing, so its exceptions are swallowed.
				try { log( message ); }
				catch( Exception ) {}
			}
		}
	}
}
