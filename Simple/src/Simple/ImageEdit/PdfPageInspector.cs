using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security;
using Atalasoft.Pdf.TextExtract;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Images;
using Atalasoft.PdfDoc.Geometry;

namespace Simple.ImageEdit
{
	/// <summary>
	/// Per-page facts about a PDF file: which pages are whole-page scanned images, which carry a text
	/// layer, and how many pages there are. The structural analysis is cached per file and keyed by
	/// the file's write time and length, so an external change of the file evicts the entry.
	/// </summary>
	public static class PdfPageInspector
	{
		/// <summary>A page counts as scanned when one imported image covers it (aspect-matched to the
		/// page, at no less than 72 DPI).</summary>
		private const double AspectTolerance = 0.25;
		/// <summary>
		/// Below 72 pixels per inch in either direction, an image is not treated as the page.
		/// </summary>
		private const double MinimumPageImageDpi = 72.0;
		/// <summary>
		/// When the cache reaches this size it is emptied as a whole, not trimmed one entry at a
		/// time.
		/// </summary>
		private const int MaxEntries = 2048;
		private sealed class CacheEntry
		{
			public long WriteTicks;
			public long Length;
			/// <summary>
			/// The length of this array is the page count reported by PageCount. A page that cannot
			/// be read as a generated page stays false.
			/// </summary>
			public bool[] Scanned;

			/// <summary>Per-page text-layer presence, filled lazily on first ask.</summary>
			public bool?[] HasText;
		}

		private static readonly ConcurrentDictionary<string, CacheEntry> _entries
			= new ConcurrentDictionary<string, CacheEntry>( StringComparer.OrdinalIgnoreCase );

		/// <summary>
		/// True to cache the structural analysis per document. When false, every query reads the
		/// file afresh.
		/// </summary>
		public static bool Enabled = true;

		/// <summary>
		/// Whether page <paramref name="pageIndex"/> of the document is a whole-page scanned image.
		/// Answers null when the file cannot be opened, or the page is unknown.
		/// </summary>
		public static bool? PageIsScanned( string fileName, int pageIndex, string password = null )
		{
			CacheEntry entry = GetEntry( fileName, password );
			if( entry == null || pageIndex < 0 || pageIndex >= entry.Scanned.Length )
				return null;
			return entry.Scanned[ pageIndex ];
		}

		/// <summary>
		/// Whether page <paramref name="pageIndex"/> carries a text layer of more than five characters.
		/// Results are cached per page in the document's cache entry. Null on failure or unknown page.
		/// </summary>
		public static bool? PageHasText( string fileName, int pageIndex, string password = null )
		{
			CacheEntry entry = GetEntry( fileName, password );
			if( entry == null || pageIndex < 0 || pageIndex >= entry.HasText.Length )
				return null;
			if( !entry.HasText[ pageIndex ].HasValue )
			{
				bool? result = ReadHasText( fileName, pageIndex, password );
				if( !result.HasValue )
					return null;
				// Only definite answers are cached, so a read failure is retried on the next call.
				entry.HasText[ pageIndex ] = result;
			}
			return entry.HasText[ pageIndex ];
		}

		/// <summary>True when any page of the file carries its own text layer. Stops at the first
		/// page that does; answers null when the file or a page cannot be read.</summary>
		public static bool? AnyPageHasText( string fileName, string password = null )
		{
			CacheEntry entry = GetEntry( fileName, password );
			if( entry == null )
				return null;
			// Each call may open the file once per page that is not yet cached.
			for( int i = 0; i < entry.HasText.Length; i++ )
			{
				bool? pageHasText = PageHasText( fileName, i, password );
				if( !pageHasText.HasValue )
					return null;
				if( pageHasText.Value )
					return true;
			}
			return false;
		}

		/// <summary>Pages in the document, or null when it cannot be opened.</summary>
		public static int? PageCount( string fileName, string password = null )
		{
			CacheEntry entry = GetEntry( fileName, password );
			if( entry != null )
				return entry.Scanned.Length;
			return null;
		}

		/// <summary>
		/// Drops cached facts for <paramref name="fileName"/>, or every document's when null or empty.
		/// </summary>
		public static void Invalidate( string fileName = null )
		{
			if( String.IsNullOrEmpty( fileName ) )
				_entries.Clear();
			else
			{
				CacheEntry discarded;
				_entries.TryRemove( fileName, out discarded );
			}
		}
		private static CacheEntry GetEntry( string fileName, string password )
		{
			if( String.IsNullOrEmpty( fileName ) )
				return null;
			long ticks;
			long length;
			try
			{
				FileInfo info = new FileInfo( fileName );
				if( !info.Exists )
				{
					// A file that has disappeared also loses its stale cache entry.
					Invalidate( fileName );
					return null;
				}
				ticks = info.LastWriteTimeUtc.Ticks;
				length = info.Length;
			}
			catch
			{
				// When the file's metadata cannot be read, there is no key to validate against, so
				// the file is read fresh and the result is not cached.
				return ReadStructure( fileName, password );
			}

			CacheEntry cached;
			if( Enabled && _entries.TryGetValue( fileName, out cached )
				&& cached.WriteTicks == ticks && cached.Length == length )
				return cached;

			CacheEntry fresh = ReadStructure( fileName, password );
			if( fresh != null && Enabled )
			{
				fresh.WriteTicks = ticks;
				fresh.Length = length;
				if( _entries.Count >= MaxEntries )
					_entries.Clear();
				// Concurrent callers may each read the file, and the last write wins. The entries
				// hold the same facts.
				_entries[ fileName ] = fresh;
			}
			return fresh;
		}

		/// <summary>
		/// Opens the file as a generated document and asks each page whether one of its imported
		/// images covers it. No rendering is done.
		/// </summary>
		private static CacheEntry ReadStructure( string fileName, string password )
		{
			try
			{
				// FileShare.ReadWrite lets the file be inspected while another process has it open
				// for writing.
				using( FileStream stream = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
				using( PdfGeneratedDocument doc = OpenGenerated( stream, password ) )
				{
					bool[] scanned = new bool[ doc.Pages.Count ];
					for( int i = 0; i < doc.Pages.Count; i++ )
					{
						PdfGeneratedPage page = doc.Pages[ i ] as PdfGeneratedPage;
						if( page != null )
						{
							string imageName;
							PdfImageResource image;
							scanned[ i ] = TryFindPageImage( doc, page, out imageName, out image );
						}
					}
					return new CacheEntry() { Scanned = scanned, HasText = new bool?[ scanned.Length ] };
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The imported image that is effectively the page -- locating rule shared with
		/// <see cref="PdfPageCleanup"/>.
		/// </summary>
		internal static bool TryFindPageImage( PdfGeneratedDocument doc, PdfGeneratedPage page,
			out string name, out PdfImageResource image )
		{
			name = null;
			image = null;
			double pageWidth = page.MediaBox.Width;
			double pageHeight = page.MediaBox.Height;

			// The first imported image that passes wins. Later candidates are never checked.
			foreach( string candidate in page.ImportedImages )
			{
				double width;
				double height;
				if( TryGetImageSize( doc, candidate, out width, out height ) && CoversPage( width, height, pageWidth, pageHeight ) )
				{
					name = candidate;
					image = doc.Resources.Images[ candidate ];
					return true;
				}
			}
			return false;
		}

		private static PdfGeneratedDocument OpenGenerated( Stream stream, string password )
		{
			if( String.IsNullOrEmpty( password ) )
				return new PdfGeneratedDocument( stream );
			using( SecureString secure = ToSecureString( password ) )
				return new PdfGeneratedDocument( stream, secure, null );
		}

		private static SecureString ToSecureString( string value )
		{
			SecureString secure = new SecureString();
			foreach( char c in value )
				secure.AppendChar( c );
			secure.MakeReadOnly();
			return secure;
		}

		private static bool TryGetImageSize( PdfGeneratedDocument doc, string name, out double width, out double height )
		{
			width = 0.0;
			height = 0.0;
			try
			{
				PdfImageResource resource = doc.Resources.Images[ name ];
				if( resource == null || resource.ImageInfo == null )
					return false;
				width = resource.ImageInfo.Width;
				height = resource.ImageInfo.Height;
				return width > 0.0 && height > 0.0;
			}
			catch
			{
				return false;
			}
		}

		private static bool CoversPage( double imageWidth, double imageHeight, double pageWidth, double pageHeight )
		{
			if( imageWidth <= 0.0 || imageHeight <= 0.0 || pageWidth <= 0.0 || pageHeight <= 0.0 )
				return false;
			// These are the image's DPI at the page's point size: 2550 pixels over 612 points
			// gives 300.
			double dpiX = imageWidth / ( pageWidth / MinimumPageImageDpi );
			double dpiY = imageHeight / ( pageHeight / MinimumPageImageDpi );
			if( dpiX < MinimumPageImageDpi || dpiY < MinimumPageImageDpi )
				return false;
			double larger = Math.Max( dpiX, dpiY );
			// The relative gap between the two DPI values must be at most 25%. For example, 300
			// and 240 differ by 60/300 = 0.2 and pass.
			return ( larger - Math.Min( dpiX, dpiY ) ) / larger <= AspectTolerance;
		}

		/// <summary>
		/// Text-layer presence through the library's text extraction, reading only the asked page.
		/// Answers false for a page index out of range and null when the file cannot be read.
		/// </summary>
		private static bool? ReadHasText( string fileName, int pageIndex, string password )
		{
			try
			{
				using( FileStream stream = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
				using( PdfTextDocument text = String.IsNullOrEmpty( password ) ? new PdfTextDocument( stream ) : new PdfTextDocument( fileName, password ) )
				{
					if( pageIndex < 0 || pageIndex >= text.PageCount )
						return false;
					// Five characters or fewer, such as a stray page number, do not count as a
					// text layer.
					return text.GetPage( pageIndex ).CharCount > 5;
				}
			}
			catch
			{
				return null;
			}
		}
	}
}
