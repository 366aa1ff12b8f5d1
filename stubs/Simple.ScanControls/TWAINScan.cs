// Stand-in for the TWAIN scanner controls (Simple.ScanControls, a device that can't be had here): no
// scanner is found, so a scan acquires nothing and ends at once, telling the scan-done handler.
using System;
using System.Windows.Controls;

namespace Simple.ScanControls.TWAIN
{
	public class TWAINScan
	{
		private EventHandler _scanDone;

		/// <summary>A scanner session for the host control; a null source name takes the default source.</summary>
		public TWAINScan(UserControl host, string sourceName) { }

		/// <summary>Takes the handlers of the session's events; only the end of a scan ever happens.</summary>
		public void Initialize(EventHandler scanDone, EventHandler pageAcquired, EventHandler scanCanceled, EventHandler scanFailed,
			EventHandler sourceOpened, EventHandler sourceClosed, EventHandler progressChanged)
		{
			_scanDone = scanDone;
		}

		/// <summary>Would scan into the file; with no scanner nothing is written and the scan ends.</summary>
		public void ScanFile(string file)
		{
			if (_scanDone != null) _scanDone(this, EventArgs.Empty);
		}

		/// <summary>Ends the session's scan thread (there is none to end).</summary>
		public void ScanCloseThread() { }
	}
}
