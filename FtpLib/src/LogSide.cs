/*
 * Marks whether a log entry belongs to the client or the server.
 */
namespace FtpLib;

public enum LogSide {
	Client,
	Server,
}
