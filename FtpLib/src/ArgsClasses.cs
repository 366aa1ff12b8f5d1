/*
 * Event argument types carry either a log message tagged with the side it belongs to, or a
 * snapshot of file transfer progress. Each object keeps the values it was given, and the
 * percentage is computed once, when the object is constructed.
 */
using System;

namespace FtpLib;

public class LogEntryEventArgs : EventArgs {
	// Instance Variables
	private string m_text;
	private LogSide m_logSide;

	// Constructors
	public LogEntryEventArgs(string text, LogSide logSide) {
		m_text = text;
		m_logSide = logSide;
	}

	// Properties
	public string Text => m_text;

	public LogSide LogSide => m_logSide;
}

public class ProgressChangedEventArgs : EventArgs {
	// Instance Variables
	private string m_fileName;
	private long m_fileSize;
	private long m_bytesSent;
	private float m_percentDone;

	// Constructors
	public ProgressChangedEventArgs(string fileName, long fileSize, long bytesSent) {
		m_fileName = fileName;
		m_fileSize = fileSize;
		m_bytesSent = bytesSent;
		// Multiplying by 100f makes this float division, so 50 of 200 bytes gives 25, while 300 of
		// 200 gives 150, which the check below caps at 100.
		m_percentDone = bytesSent * 100f / fileSize;
		if (m_percentDone > 100f) {
			m_percentDone = 100f;
		}
	}

	// Properties
	public string FileName => m_fileName;

	public long FileSize => m_fileSize;

	public long BytesSent => m_bytesSent;

	public float PercentDone => m_percentDone;
}
