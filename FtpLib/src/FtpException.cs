using System;

namespace FtpLib
{
    /// <summary>
    /// Raised when the server rejects a command. ErrorCode and Command let callers decide whether
    /// to retry and report which request was refused. Message goes to the base Exception unchanged.
    /// </summary>
    public class FtpException : Exception
    {
        /// <summary>
        /// Set only in the constructor and exposed read-only, so the code stays fixed for the
        /// exception's lifetime. The first digit of a reply such as 550 is 5, a permanent failure,
        /// while 421 starts with 4 and may be retried unchanged.
        /// </summary>
        private int m_errorCode;
        /// <summary>
        /// Holds the command text exactly as passed in, for example "RETR file.txt", so reports
        /// show the request the server refused.
        /// </summary>
        private string m_command;

        /// <summary>
        /// Neither argument is validated. A null command and any integer code are stored as given,
        /// so callers reading Command or ErrorCode must tolerate null and values outside the
        /// three-digit reply range.
        /// </summary>
        public FtpException(int errorCode, string command, string message) : base(message)
        {
            m_errorCode = errorCode;
            m_command = command;
        }

        /// <summary>
        /// Gets the numeric FTP error code associated with this exception, if the exception
        /// is the result of an FTP protocol error.
        /// </summary>
        /// <remarks>The error codes returned here are those specified by RFC 959. Each code is a 3-digit number in the
        /// range 100-999. The first digit indi­
        /// cates whether the response is good, bad or incomplete:
        ///
        ///+1 Ė Positive Initial Reply:
        ///  The requested action is being initiated; expect another reply before proceeding with a new command. ( see 4 - 4.2.1 )
        ///  
        ///+2 ¨C Positive Completion Reply:
        ///  The requested action has been successfully completed. A new request may be initiated.
        ///
        ///+3 ¨C Positive Intermediate Reply:
        ///  The command has been accepted, but the requested action is being held in abeyance, pending receipt of further information. The user should send another command specifying this information. This reply is used in command sequence groups.
        ///
        ///+4 ¨C Transient Negative Completion Reply:
        ///  The command was not accepted and the requested action did not take place, but the error condition is temporary and the action may be requested again. The user should return to the beginning of the command sequence, if any. It is difficult to assign a meaning to ?transient?, particularly when two distinct sites (Server- PI and User-PI) have to agree on the interpretation. Each reply in the 4xx category might have a slightly different time value, but the intent is that the user-process is encouraged to try again. A rule of thumb in determining if a reply fits into the 4xx or the 5xx (Permanent Negative) category is that replies are 4xx if the commands can be repeated without any change in command form or in properties of the User or Server (e.g., the command is spelled the same with the same arguments used; the user does not change his file access or user name; the server system does not change ¨C enough.the command was bad because the server had no file space ¨C no amount of re­
        ///  petition will help). 
        ///
        ///+5 ¨C Permanent Negative Completion Reply:
        ///  The command was not accepted and the requested action did not take place. The User-process is discouraged from repeating the exact request (in the same sequence). Even some ?permanent? error conditions can be corrected, so the human user may want to direct his User-process to reinitiate the command sequence by direct action at some point in the future (e.g., after the spelling has been changed, or the user has altered his directory status).
        ///
        ///The second digit encodes responses in specific categories:
        ///
        ///+0 ¨C Syntax:
        ///  These replies refer to syntax errors, syntactically correct commands that dont fit any functional category, unimplemented or superfluous commands.
        ///
        ///+1 ¨C Information:
        ///  These are replies to requests for information, such as status or help.
        ///
        ///+2 ¨C Connections:
        ///  Replies referring to the control and data connections.
        ///
        ///+3 ¨C Authentication and accounting:
        ///  Replies for the login process and accounting procedures.
        ///
        ///+4 - Unspecified.
        ///
        ///+5 ¨C File system:
        ///  These replies indicate the status of the Server file system vis-a-vis the requested transfer or other file system action.
        ///
        /// Reference: RFC959, The File Transfer Protocol, https://datatracker.ietf.org/doc/html/rfc959, page 35 to 44.
        ///  </remarks>
        public int ErrorCode
        {
            // Returns the stored value as-is. Retry logic should inspect the first digit, computed
            // as ErrorCode / 100, giving 4 for 450 and 5 for 530.
            get { return m_errorCode; }
        }

        /// <summary>
        /// Gets the FTP command that was submitted to the server, and returned the error
        /// result.
        /// </summary>
        public string Command
        {
            // May be null if the thrower passed null. There is no default substituted here.
            get { return m_command; }
        }

    }
}
