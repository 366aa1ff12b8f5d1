using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

namespace Simple.ImageEdit
{
	public static class ImageInfoCache
	{
		private const int MaxEntries = 4096;

		/// <summary>
		/// Paths compare ignoring case, so two spellings of a path on a case-insensitive file
		/// system share one entry.
		/// </summary>
		private static readonly ConcurrentDictionary<string, CacheEntry> _entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
		private static long _hits;
		private static long _misses;

		public static long Hits { get { return Interlocked.Read(ref _hits); } }
		public static long Misses { get { return Interlocked.Read(ref _misses); } }
		public static bool Enabled = true;

		/// <summary>Returns image info to the decoders that are already registered.</summary>
		///
		/// <remarks>This routine is a cache - Atalasoft's IsValidFormat probes every decoder in the
		/// library, and ImageInfo decodes the header of a file that can run to gigabytes. The cache
		/// keeps the plain properties; callers that need the decoder itself (its Resolution, for
		/// instance) should still call RegisteredDecoders.GetImageInfo, which also leaves that
		/// decoder in the state the caller expects.</remarks>
		public static FileImageInfo Get(string path)
		{
			if (string.IsNullOrEmpty(path)) return null;
			long writeTicks;
			long length;
			try
			{
				FileInfo fi = new FileInfo(path);
				if (!fi.Exists)
				{
					Invalidate(path);
					return null;
				}
				writeTicks = fi.LastWriteTimeUtc.Ticks;
				length = fi.Length;
			}
			catch
			{
				// When FileInfo throws, the path is decoded uncached each time.
				return Decode(path); //the path may not be a filesystem path at all
			}

			CacheEntry entry;
			// An entry counts only while the file's write time and length are unchanged; a changed
			// file is decoded again.
			if (Enabled && _entries.TryGetValue(path, out entry) && entry.WriteTicks == writeTicks && entry.Length == length)
			{
				Interlocked.Increment(ref _hits);
				return entry.Info;
			}

			FileImageInfo info = Decode(path);
			if (info != null && Enabled)
			{
				// Clearing everything at the cap keeps memory bounded without tracking use.
				if (_entries.Count >= MaxEntries) _entries.Clear(); //there are a couple of files per page on screen, not thousands
				_entries[path] = new CacheEntry { WriteTicks = writeTicks, Length = length, Info = info };
			}
			return info;
		}

		/// <summary>GetImageInfo for callers that want the RegisteredDecoders exception behaviour.</summary>
		public static FileImageInfo GetOrThrow(string path)
		{
			FileImageInfo info = Get(path);
			if (info != null) return info;
			// Calls the decoders a second time so their exception reaches the caller.
			ImageInfo decoded = RegisteredDecoders.GetImageInfo(path);
			return new FileImageInfo
			{
				FrameCount = decoded.FrameCount,
				ColorDepth = decoded.ColorDepth,
				Width = decoded.Size.Width,
				Height = decoded.Size.Height
			};
		}

		/// <summary>Whether any registered decoder recognises the stream - the cached equivalent of
		/// looping IsValidFormat over RegisteredDecoders.Decoders.</summary>
		public static bool CanDecode(Stream stream)
		{
			if (stream == null || !stream.CanSeek) return false;
			foreach (ImageDecoder decoder in RegisteredDecoders.Decoders)
			{
				try
				{
					// Every decoder probe starts from the beginning of the stream.
					stream.Seek(0, SeekOrigin.Begin);
					if (decoder.IsValidFormat(stream)) return true;
				}
				catch
				{
					//that decoder could not read the header - not evidence of failure
				}
			}
			return false;
		}

		public static bool CanDecode(string path)
		{
			try
			{
				// FileShare.ReadWrite lets the file be probed while another writer holds it open.
				using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					return CanDecode(fs);
				}
			}
			catch
			{
				return false;
			}
		}

		private static FileImageInfo Decode(string path)
		{
			// Counted before decoding, so failed decodes count as misses too.
			Interlocked.Increment(ref _misses);
			try
			{
				ImageInfo info = RegisteredDecoders.GetImageInfo(path);
				if (info == null) return null;
				return new FileImageInfo
				{
					FrameCount = info.FrameCount,
					ColorDepth = info.ColorDepth,
					Width = info.Size.Width,
					Height = info.Size.Height
				};
			}
			catch
			{
				return null; //the decoder failed to decode - the callers treat the same as null
			}
		}

		public static void Invalidate(string path)
		{
			if (string.IsNullOrEmpty(path)) return;
			CacheEntry entry;
			_entries.TryRemove(path, out entry);
		}

		public static void Clear()
		{
			_entries.Clear();
		}

		public sealed class FileImageInfo
		{
			public int FrameCount { get; internal set; }
			public int ColorDepth { get; internal set; }
			public int Width { get; internal set; }
			public int Height { get; internal set; }
		}

		private sealed class CacheEntry
		{
			public long WriteTicks;
			public long Length;
			public FileImageInfo Info;
		}
	}
}
