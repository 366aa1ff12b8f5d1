/*
 * Implements an FTP client over a raw TCP control connection. login opens the socket, can upgrade
 * it to TLS, and authenticates, and most public operations call login first whenever m_loggedIn is
 * false. Every command goes through sendCommand, which writes one CRLF-terminated line and reads
 * one reply into m_retValue and m_reply; callers then compare that code with the FTP codes they
 * expect. Transfers first open a data socket with PASV or PORT, then send the transfer command,
 * accept the connection in active mode, and wrap it with CreateDataConnectionStream. The shared
 * m_buffer is used both by control reads and by data transfers, so one instance must run one
 * operation at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Simple.FileFunctions;

namespace FtpLib
{
    /// <summary>
    /// Each instance holds one control connection and the last reply from it; host, port,
    /// credentials and path set through the properties are only read at the next login.
    /// </summary>
    public class FTPFactory
    {
        /// <summary>
        /// Sizes m_buffer, so a single Read on either the control stream or a data stream returns
        /// at most 8192 bytes.
        /// </summary>
        private static int BLOCK_SIZE = 8192;

        private string m_remoteHost;
        private string m_remotePath;
        private string m_remoteUser;
        private string m_remotePassword;
        private int m_remotePort;
        private bool m_usePassive;
        private bool m_enableSsl;
        private string m_remoteCurDir;
        /// <summary>
        /// Read only by upload: 1 forces ASCII, 2 forces binary, and any other value (0 by default)
        /// picks the type from the file extension.
        /// </summary>
        private int m_iFtpTransferMode;
        private bool debug;
        /// <summary>
        /// Three-digit code of the most recent reply, as parsed by readReply; 0 when the reply text
        /// was empty, which matches none of the codes the callers expect.
        /// </summary>
        private int m_retValue;
        /// <summary>
        /// Text of the final reply line; the error paths strip its first four characters (the code
        /// and the separator that follows it).
        /// </summary>
        private string m_reply;
        /// <summary>
        /// Set by login only after USER/PASS succeed, and cleared by cleanup, so the next operation
        /// reconnects from scratch.
        /// </summary>
        private bool m_loggedIn;
        /// <summary>
        /// Starts as a NetworkStream and is replaced by an SslStream after AUTH TLS; IsSslOn checks
        /// its runtime type to decide whether data connections also get TLS.
        /// </summary>
        private Stream m_controlStream;
        private Socket m_controlSocket;
        private byte[] m_buffer = new byte[BLOCK_SIZE];
        /// <summary>
        /// The same encoding turns commands into bytes and decodes replies and directory listings.
        /// </summary>
        private Encoding m_encoding = Encoding.Default;
        private AutoResetEvent m_doneReceive = new AutoResetEvent(false);

        public event EventHandler<LogEntryEventArgs> LogEntry;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        private class StateObject
        {
            public const int BufferSize = 8192;
            public Socket Socket;
            public StringBuilder Data = new StringBuilder();
            public byte[] Buffer = new byte[BufferSize];
        }

        /// <summary>
        /// Chains down to an anonymous login to localhost on port 21.
        /// </summary>
        public FTPFactory() : this("anonymous", "UserName@HostName.com")
        {
        }

        public FTPFactory(string user, string password) : this(user, password, "localhost")
        {
        }

        public FTPFactory(string user, string password, string remoteHost) : this(user, password, remoteHost, 21)
        {
        }

        /// <summary>
        /// Only stores settings; no network I/O happens until login or the first operation. A
        /// remote path of "." makes login skip the CWD step.
        /// </summary>
        public FTPFactory(string user, string password, string remoteHost, int remotePort)
        {
            m_remoteUser = user;
            m_remotePassword = password;
            m_remoteHost = remoteHost;
            m_remotePort = remotePort;
            m_remotePath = ".";
            m_usePassive = true;
            m_enableSsl = false;
            m_iFtpTransferMode = 0;
            m_loggedIn = false;
        }

        public string RemoteHost
        {
            get { return m_remoteHost; }
            set { m_remoteHost = value; }
        }

        public int RemotePort
        {
            get { return m_remotePort; }
            set { m_remotePort = value; }
        }

        public string RemotePath
        {
            get { return m_remotePath; }
            set { m_remotePath = value; }
        }

        /// <summary>
        /// Write-only; the value is read only when login sends USER.
        /// </summary>
        public string RemoteUser
        {
            set { m_remoteUser = value; }
        }

        public string RemotePassword
        {
            set { m_remotePassword = value; }
        }

        public bool UsePassive
        {
            get { return m_usePassive; }
            set { m_usePassive = value; }
        }

        public bool EnableSsl
        {
            get { return m_enableSsl; }
            set { m_enableSsl = value; }
        }

        /// <summary>
        /// Only upload reads this value; download always switches to binary.
        /// </summary>
        public int FTPTranfserMode
        {
            get { return m_iFtpTransferMode; }
            set { m_iFtpTransferMode = value; }
        }

        public void login()
        {
            // An IPv4 literal in RemoteHost is tried first; if IPAddress.Parse throws, the host is
            // resolved through DNS and the first returned address is used.
            m_controlSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint remoteEP;
            try
            {
                remoteEP = new IPEndPoint(IPAddress.Parse(m_remoteHost), m_remotePort);
            }
            catch
            {
                remoteEP = new IPEndPoint(Dns.GetHostEntry(m_remoteHost).AddressList[0], m_remotePort);
            }
            try
            {
                m_controlSocket.Connect(remoteEP);
            }
            catch (Exception ex)
            {
                // Logs the failed target with its resolved address before the exception is wrapped
                // in an IOException.
                OnLogEntry(new LogEntryEventArgs("Connection to " + RemoteHost + "(resolved:" + remoteEP.Address?.ToString() + "):" + RemotePort.ToString() + " (" + ex.Message + ")", LogSide.Client));
                throw new IOException("Cannot connect to the remote server.", ex);
            }

            // ownsSocket is true, so closing this stream also closes m_controlSocket.
            m_controlStream = new NetworkStream(m_controlSocket, FileAccess.ReadWrite, true);

            // The server greeting must carry code 220; anything else closes the session and raises
            // an FtpException.
            readReply();
            if (m_retValue != 220)
            {
                close();
                throw CreateFtpException("Connection");
            }

            if (m_enableSsl)
            {
                // The server must answer 234 before the TLS handshake starts. After that, every
                // command and reply goes through the SslStream that replaces m_controlStream.
                sendCommand("AUTH TLS");
                if (m_retValue != 234)
                {
                    cleanup();
                    throw CreateFtpException("AUTH TLS");
                }

                m_controlStream = CreateSecureStream(m_controlStream, RemoteHost);

                // PBSZ 0 and PROT P ask for a protected data channel. This matches
                // CreateDataConnectionStream, which wraps every data socket in TLS once the
                // control stream is an SslStream.
                sendCommand("PBSZ 0");
                if (m_retValue != 200)
                {
                    throw CreateFtpException("PBSZ 0");
                }

                sendCommand("PROT P");
                if (m_retValue != 200)
                {
                    throw CreateFtpException("PROT P");
                }
            }

            // A 230 reply means the server accepted the user without a password; 331 means it
            // wants PASS next.
            sendCommand("USER " + m_remoteUser);

            if (m_retValue != 331 && m_retValue != 230)
            {
                cleanup();
                throw CreateFtpException("USER");
            }

            if (m_retValue != 230)
            {
                sendCommand("PASS " + m_remotePassword);
                // 202 (command not needed) is accepted as a successful login as well.
                if (m_retValue != 230 && m_retValue != 202)
                {
                    cleanup();
                    throw CreateFtpException("PASS");
                }
            }

            // Must be set before chdir, because chdir calls login again whenever m_loggedIn is
            // false.
            m_loggedIn = true;

            chdir(m_remotePath);
        }

        public string[] getFileListDetailed()
        {
            return getFileListDetailed(String.Empty);
        }

        public string[] getFileListDetailed(string mask)
        {
            if (m_loggedIn == false)
            {
                login();
            }

            // The data socket is set up before LIST because the PASV or PORT exchange has to come
            // before the transfer command.
            Socket dataSocket = createDataSocket();

            if (String.IsNullOrEmpty(mask))
            {
                sendCommand("LIST");
            }
            else
            {
                sendCommand("LIST " + mask);
            }

            // 226 or 250 may already be the reply here when the preliminary and completion lines
            // arrive together, since readLine returns only the last line.
            if (m_retValue != 150 && m_retValue != 125 && m_retValue != 226 && m_retValue != 250)
            {
                throw CreateFtpException("LIST");
            }

            if (!m_usePassive)
            {
                // In active mode the listener from CreateDataSocketActive is replaced by the
                // accepted connection once the server has received LIST.
                dataSocket = dataSocket.Accept();
            }

            string listing;
            using (Stream stream = CreateDataConnectionStream(dataSocket))
            {
                StringBuilder sb = new StringBuilder();
                int bytesGot;
                do
                {
                    bytesGot = stream.Read(m_buffer, 0, m_buffer.Length);
                    sb.Append(m_encoding.GetString(m_buffer, 0, bytesGot));
                } while (bytesGot > 0 && (dataSocket.Available != 0 || m_controlSocket.Available == 0));
                listing = sb.ToString();
            }

            // Reads the completion reply only if it was not already received together with the
            // preliminary reply.
            if (m_retValue != 226 && m_retValue != 250)
            {
                readReply();
                if (m_retValue != 226 && m_retValue != 250)
                {
                    throw CreateFtpException("LIST");
                }
            }

            // Empty entries are removed, so the trailing CRLF does not add an empty last element.
            return listing.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public long getFileSize(string fileName)
        {
            if (m_loggedIn == false)
            {
                login();
            }
            // A 213 reply such as "213 1048576" yields 1048576 once the first four characters are
            // stripped. For any other reply, the method throws only when the name contains a dot;
            // otherwise it returns 0, so "SIZE docs" answered with 550 gives 0.
            sendCommand("SIZE " + fileName);
            long size = 0L;
            if (m_retValue == 213)
            {
                size = Int64.Parse(m_reply.Substring(4));
            }
            else if (fileName.Contains("."))
            {
                throw CreateFtpException("SIZE");
            }
            return size;
        }

        public void upload(string fileName)
        {
            upload(fileName, false);
        }

        public void upload(string fileName, bool resume)
        {
            Socket dataSocket = null;
            if (m_loggedIn == false)
            {
                login();
            }

            // The local length is used as the total in progress events; FileInfo.Length throws for
            // a missing local file before any data socket is opened.
            long total = new FileInfo(fileName).Length;

            dataSocket = createDataSocket();

            // Holds the extension with its leading dot, or an empty string when there is none; an
            // empty string falls to the binary default below.
            string removeFileExtension = Path.GetExtension(fileName);

            // Set Transfer Type
            switch (FTPTranfserMode)
            {
                case 1: // ASCII
                    setBinaryMode(false);
                    break;
                case 2: // Binary
                    setBinaryMode(true);
                    break;
                default:
                    // The comparison is case-insensitive through ToLower, so ".HTML" is sent as
                    // ASCII; an extension not in the list, or no extension, selects binary.
                    switch (removeFileExtension.ToLower())
                    {
                        case ".ajx": case ".am": case ".asa": case ".asc": case ".asp": case ".aspx": case ".awk":
                        case ".bat": case ".c": case ".cdf": case ".cf": case ".cfg": case ".cfm": case ".cgi":
                        case ".cnf": case ".conf": case ".cpp": case ".css": case ".csv": case ".ctl": case ".dat":
                        case ".dhtml": case ".diz": case ".file": case ".forward": case ".grp": case ".h": case ".hpp":
                        case ".hqx": case ".hta": case ".htaccess": case ".htc": case ".htm": case ".html":
                        case ".htpasswd": case ".htt": case ".htx": case ".in": case ".inc": case ".info": case ".ini":
                        case ".ink": case ".java": case ".js": case ".jsp": case ".log": case ".logfile": case ".m3u":
                        case ".m4": case ".m4a": case ".mak": case ".map": case ".model": case ".msg": case ".nfo":
                        case ".nsi": case ".old": case ".pas": case ".patch": case ".perl": case ".php": case ".php2":
                        case ".php3": case ".php4": case ".php5": case ".php6": case ".phtml": case ".pix": case ".pl":
                        case ".pm": case ".po": case ".pwd": case ".py": case ".qmail": case ".rb": case ".rbl":
                        case ".rbw": case ".readme": case ".reg": case ".rss": case ".rtf": case ".ruby": case ".session":
                        case ".setup": case ".sh": case ".shtm": case ".shtml": case ".sql": case ".ssh": case ".stm":
                        case ".style": case ".svg": case ".tcl": case ".text": case ".threads": case ".tmpl": case ".tpl":
                        case ".txt": case ".ubb": case ".vbs": case ".xhtml": case ".xml": case ".xrc": case ".xsl":
                        case ".idx": case ".tsv": case ".sic": case ".ssf": case ".xcs": case ".sej": case ".set":
                        case ".xslt":
                            setBinaryMode(false);
                            break;
                        default:
                            setBinaryMode(true);
                            break;
                    }
                    break;
            }

            // Setup resume if requested and supported
            long offset = 0L;
            if (resume == true)
            {
                try
                {
                    // Resuming forces binary mode, which overrides the type chosen above, so that
                    // byte offsets match the remote size. Any failure of SIZE leaves the offset at
                    // 0, and the whole file is sent.
                    setBinaryMode(true);
                    offset = getFileSize(Path.GetFileName(fileName));
                }
                catch (Exception)
                {
                    offset = 0L;
                }
            }

            if (offset > 0L)
            {
                // If the server does not answer REST with 350, the offset is reset and the local
                // file is sent from its start.
                sendCommand("REST " + offset.ToString());
                if (m_retValue != 350)
                {
                    // Resume not supported, reset offset
                    offset = 0L;
                }
            }

            // Tell server we want to upload the file
            sendCommand("STOR " + Path.GetFileName(fileName));
            // Only preliminary replies are accepted here; the completion reply is read after the
            // data stream has been closed.
            if (m_retValue != 125 && m_retValue != 150)
            {
                throw CreateFtpException("STOR");
            }

            if (!m_usePassive)
            {
                dataSocket = dataSocket.Accept();
            }

            // Disposing srm closes the data socket, which signals end of file to the server; this
            // must happen before the completion reply is read.
            using (Stream srm = CreateDataConnectionStream(dataSocket))
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                long sentSize = 0L;

                // Seek within local file if resuming upload (for transferring)
                if (offset != 0L)
                {
                    // For example, with a 10000-byte local file and 8192 bytes already on the
                    // server, the first event reports 8192 of 10000, and one further read of 1808
                    // bytes brings sentSize to 10000.
                    fs.Seek(offset, SeekOrigin.Begin);
                    sentSize = offset;
                    OnProgressChanged(new ProgressChangedEventArgs(fileName, total, sentSize));
                }

                // Transfer File over (sized) buffer to Data Stream
                int bytesSent;
                while ((bytesSent = fs.Read(m_buffer, 0, m_buffer.Length)) > 0)
                {
                    srm.Write(m_buffer, 0, bytesSent);
                    sentSize += bytesSent;
                    OnProgressChanged(new ProgressChangedEventArgs(fileName, total, sentSize));
                }
            }

            // Read response from transfer
            readReply();
            // Either 226 or 250 counts as a completed transfer.
            if (m_retValue != 226 && m_retValue != 250)
            {
                throw CreateFtpException("STOR");
            }
        }

        public string GetCurrentDirectory()
        {
            if (m_loggedIn == false)
            {
                login();
            }
            sendCommand("PWD");
            if (m_retValue != 257)
            {
                throw CreateFtpException("PWD");
            }

            // The greedy group takes everything between the first and last double quote, so `257
            // "/pub/docs" is current` yields /pub/docs. A reply with no quoted part gives an empty
            // string on either branch.
            Match m = Regex.Match(m_reply, "\"(.+)\"");
            if (m.Groups.Count == 2)
            {
                return m.Groups[1].Value;
            }
            return String.Empty;
        }

        public void chdir(string dirName)
        {
            // "." returns before any login, which is how login itself skips the CWD step for the
            // default path.
            if (dirName.Equals("."))
            {
                return;
            }
            if (m_loggedIn == false)
            {
                login();
            }
            sendCommand("CWD " + dirName);
            if (m_retValue != 250)
            {
                throw CreateFtpException("CWD");
            }
            // The path is stored exactly as given. A later login after cleanup repeats CWD with
            // it, so a relative name is resolved again from the login directory.
            m_remotePath = dirName;
        }

        /// <summary>
        /// Does not call login itself; every caller in this class has already logged in before
        /// switching the type.
        /// </summary>
        public void setBinaryMode(bool mode)
        {
            if (mode)
            {
                sendCommand("TYPE I");
            }
            else
            {
                sendCommand("TYPE A");
            }
            if (m_retValue != 200)
            {
                throw CreateFtpException("TYPE");
            }
        }

        public void close()
        {
            // QUIT is sent only while a control stream exists, and its reply is read by
            // sendCommand before cleanup closes the stream.
            if (m_controlStream != null)
            {
                sendCommand("QUIT");
            }
            cleanup();
        }

        public void CloseConnection()
        {
            // Drops the connection without sending QUIT.
            cleanup();
        }

        public string[] getFileList(string mask)
        {
            string result = "";
            if (m_loggedIn == false)
            {
                login();
            }

            Socket dataSocket = createDataSocket();

            sendCommand("NLST " + mask);
            if (m_retValue != 150 && m_retValue != 125 && m_retValue != 226)
            {
                // Failures here raise an IOException carrying the reply text, not an FtpException.
                throw new IOException(m_reply.Substring(4));
            }

            if (!m_usePassive)
            {
                dataSocket = dataSocket.Accept();
            }
            Stream stream = CreateDataConnectionStream(dataSocket);

            int bytesGot;
            do
            {
                bytesGot = stream.Read(m_buffer, 0, m_buffer.Length);
                result += m_encoding.GetString(m_buffer, 0, bytesGot);
            } while (bytesGot >= m_buffer.Length);

            // StringSplitOptions.None keeps empty entries, so a listing that ends with CRLF gives
            // an empty last element.
            string[] files = result.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            dataSocket.Close();

            // The 150 and the 226 may arrive together, in which case the transfer is already confirmed.
            if (m_retValue != 226) readReply();
            if (m_retValue != 226)
            {
                throw new IOException(m_reply.Substring(4));
            }
            return files;
        }

        public void deleteRemoteFile(string fileName)
        {
            if (m_loggedIn == false)
            {
                login();
            }
            sendCommand("DELE " + fileName);
            // Only 250 counts as a successful delete.
            if (m_retValue != 250)
            {
                throw new IOException(m_reply.Substring(4));
            }
        }

        // Download a file an save on local.
        public void download(string remFileName)
        {
            download(remFileName, "", false);
        }

        public void download(string remFileName, bool resume)
        {
            download(remFileName, "", resume);
        }

        // Download a file to a directory.
        public void download(string remFileName, string locFileName)
        {
            download(remFileName, locFileName, false);
        }

        public void download(string remFileName, string locFileName, bool resume)
        {
            Socket dataSocket = null;
            FileStream output = null;

            try
            {
                if (m_loggedIn == false)
                {
                    login();
                }

                // The size is requested before TYPE I, so it reflects the transfer type that is
                // currently set; for names without a dot a failed SIZE gives a total of 0.
                long total = getFileSize(remFileName);

                setBinaryMode(true);

                // If local file name is not specified then set it to the same
                // name as remote file name
                if (locFileName.Equals(""))
                {
                    locFileName = remFileName;
                }

                // Creating the folders and an empty file first lets FileMode.Open below succeed
                // even when resuming a file that does not exist yet.
                if (!File.Exists(locFileName))
                {
                    CreateDirectoryFromFileName(locFileName);
                    File.Create(locFileName).Close();
                }

                // If resuming then append to the local file
                output = new FileStream(locFileName, resume ? FileMode.Open : FileMode.Create);

                // open transfer channel
                dataSocket = createDataSocket();

                long offset = 0L;
                if (resume == true)
                {
                    // The resume point is the local file length. For example, a 4096-byte local
                    // file sends REST 4096, and on 350 the file is positioned at 4096 and the
                    // first event reports 4096 of the total.
                    offset = output.Length;
                    if (offset > 0L)
                    {
                        // ask for resuming
                        sendCommand("REST " + offset.ToString());
                        if (m_retValue != 350)
                        {
                            // Resuming not supported
                            offset = 0L;
                        }
                    }
                    if (offset > 0L)
                    {
                        // try to set pointer (resume)
                        long newOffset = output.Seek(offset, SeekOrigin.Begin);
                        OnProgressChanged(new ProgressChangedEventArgs(remFileName, total, newOffset));
                    }
                }

                // retrieve file
                sendCommand("RETR " + remFileName);

                if (m_retValue != 150 && m_retValue != 125)
                {
                    throw new IOException(m_reply.Substring(4));
                }

                if (m_usePassive == false)
                {
                    dataSocket = dataSocket.Accept();
                }
                Stream input = CreateDataConnectionStream(dataSocket);

                // got it
                while (true)
                {
                    // A zero-byte read means end of stream. Progress uses output.Length, so
                    // resumed bytes are counted in it.
                    int bytesGot = input.Read(m_buffer, 0, m_buffer.Length);
                    output.Write(m_buffer, 0, bytesGot);
                    if (bytesGot <= 0)
                    {
                        break;
                    }
                    OnProgressChanged(new ProgressChangedEventArgs(remFileName, total, output.Length));
                }

                // The file and the data socket are closed before the completion reply is read from
                // the control connection.
                output.Close();
                if (dataSocket.Connected)
                {
                    dataSocket.Close();
                }

                readReply();
                if (m_retValue != 226 && m_retValue != 250)
                {
                    throw new IOException(m_reply.Substring(4));
                }
            }
            catch (Exception ex)
            {
                // close output file if download failed
                if (output != null)
                {
                    output.Close();
                }

                // On failure the local file and the data socket are released; the control
                // connection stays open for further commands.
                if (dataSocket != null && dataSocket.Connected)
                {
                    dataSocket.Close();
                }

                throw ex;
            }
        }

        //Membuat direktori kerja jika belum ada
        private void CreateDirectoryFromFileName(string fileName)
        {
            //Cek apakah di file tersebut terdapat tanda tanda direktori
            int startFrom = 1;
            string dirPath = String.Empty;
            // Splits the directory part on backslashes and creates each level in turn. For
            // "C:\data\in\f.txt" the parts are "C:", "data" and "in", so "C:\", "C:\data\" and
            // "C:\data\in\" are created if they are missing.
            string directoryName = Path.GetDirectoryName(fileName);
            if (String.IsNullOrEmpty(directoryName))
            {
                return;
            }
            string[] drives = directoryName.Split(new char[] { '\\' });
            dirPath = drives[0] + "\\";

            // A UNC path splits into two empty parts, then the server and share names. For
            // "\\srv\share\dir\f.txt" the prefix becomes "\\srv\", and the loop starts at index 3
            // to add "share\" and then "dir\".
            if (dirPath[0] == '\\')
            {
                dirPath = "\\" + dirPath + drives[2] + "\\";
                startFrom = 3;
            }
            else if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            for (int index = startFrom; index <= drives.GetUpperBound(0); index++)
            {
                dirPath = dirPath + drives[index] + "\\";
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
            }
        }

        public void renameRemoteFile(string oldFileName, string newFileName)
        {
            if (m_loggedIn == false)
            {
                login();
            }

            // The server must answer RNFR with 350 before RNTO is sent; RNTO then needs 250.
            sendCommand("RNFR " + oldFileName);
            if (m_retValue != 350)
            {
                throw new IOException(m_reply.Substring(4));
            }

            sendCommand("RNTO " + newFileName);
            if (m_retValue != 250)
            {
                throw new IOException(m_reply.Substring(4));
            }
        }

        public void mkdir(string dirName)
        {
            if (m_loggedIn == false)
            {
                login();
            }
            // MKD must return 257.
            sendCommand("MKD " + dirName);
            if (m_retValue != 257)
            {
                throw new IOException(m_reply.Substring(4));
            }
        }

        public void rmdir(string dirName)
        {
            if (m_loggedIn == false)
            {
                login();
            }
            // RMD must return 250.
            sendCommand("RMD " + dirName);
            if (m_retValue != 250)
            {
                throw new IOException(m_reply.Substring(4));
            }
        }

        // Fired to log all commands being sent to ftp server and the replies from ftp server
        protected void OnLogEntry(LogEntryEventArgs e)
        {
            // The delegate is copied to a local variable so it cannot become null between the
            // check and the call.
            EventHandler<LogEntryEventArgs> handler = LogEntry;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // Fired to inform about the progress of data transfer (download or upload)
        protected void OnProgressChanged(ProgressChangedEventArgs e)
        {
            EventHandler<ProgressChangedEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // Closes the control stream (if it is opened)
        private void cleanup()
        {
            // Closing the stream also closes the control socket, because both the NetworkStream
            // and the SslStream were created to own what they wrap.
            if (m_controlStream != null)
            {
                m_controlStream.Close();
                m_controlStream = null;
            }
            // With m_loggedIn cleared, the next operation calls login and opens a new connection.
            m_loggedIn = false;
        }

        // Send command to ftp and read the reply if there is one
        private void sendCommand(string command)
        {
            // Exactly one reply is read after each command, so every command completes before the
            // next one is sent.
            OnLogEntry(new LogEntryEventArgs(command, LogSide.Client));

            byte[] cmd = m_encoding.GetBytes((command + "\r\n").ToCharArray());
            m_controlStream.Write(cmd, 0, cmd.Length);
            readReply();
        }

        // Read reply code and text from the ftp server
        private void readReply()
        {
            m_reply = readLine();
            if (String.IsNullOrEmpty(m_reply))
            {
                m_retValue = 0;
            }
            else
            {
                // The code comes from the first three characters of the final reply line.
                m_retValue = Int32.Parse(m_reply.Substring(0, 3));
            }
        }

        // Read the ftp reply line
        private string readLine()
        {
            StringBuilder builder = new StringBuilder();
            do
            {
                // Keeps reading while the socket reports pending bytes, so one call can collect
                // several reply lines.
                int bytes = m_controlStream.Read(m_buffer, 0, m_buffer.Length);
                builder.Append(m_encoding.GetString(m_buffer, 0, bytes));
            } while (m_controlSocket.Available != 0);

            string msg = builder.ToString();
            // Text that ends with CRLF splits into a trailing empty element, so the element before
            // it is the last complete line. For "150 Opening\r\n226 Done\r\n" the result is "226
            // Done"; for "220 Ready\r\n" there are only two elements, and lines[0] is used.
            string[] lines = msg.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            if (lines.Length > 2)
            {
                msg = lines[lines.Length - 2];
            }
            else
            {
                msg = lines[0];
            }

            // A fourth character other than a space, as in "220-Welcome", marks a multi-line reply
            // that is not finished yet, so another read follows.
            if (!String.IsNullOrEmpty(msg) && msg.Substring(3, 1).Equals(" ") == false)
            {
                return readLine();
            }

            // Logs every line except the trailing element left by the split.
            for (int index = 0; index < lines.Length - 1; index++)
            {
                OnLogEntry(new LogEntryEventArgs(lines[index], LogSide.Server));
            }
            return msg;
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket socket = state.Socket;
                int recv = socket.EndReceive(ar);

                if (recv > 0)
                {
                    state.Data.Append(m_encoding.GetString(state.Buffer, 0, recv));
                    if (Regex.IsMatch(state.Data.ToString(), "(^|\\n)\\d{3}\\x20.+$", RegexOptions.Multiline) == false)
                    {
                        socket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                        return;
                    }
                }
                m_doneReceive.Set();
                Diag.Verbose("Data: " + state.Data.ToString());
            }
            catch (Exception ex)
            {
                Diag.Warn(ex.Message);
            }
        }

        // Open a data socket, either through PASV or active open
        private Socket createDataSocket()
        {
            // PORT mode returns a listening socket that callers must Accept after the transfer
            // command; PASV returns a socket that is already connected.
            if (m_usePassive == false)
            {
                return CreateDataSocketActive();
            }
            return createDataSocketPassive();
        }

        // Create a passive mode data socket, requires Reply from connection first.
        private Socket createDataSocketPassive()
        {
            sendCommand("PASV");
            if (m_retValue != 227)
            {
                throw CreateFtpException("PASV");
            }

            int index1 = m_reply.IndexOf('(');
            int index2 = m_reply.IndexOf(')');
            // The text inside the parentheses holds six comma-separated numbers. Digits build up a
            // number, and a comma or the last character stores it; any other character is treated
            // as a malformed reply.
            string ipData = m_reply.Substring(index1 + 1, index2 - index1 - 1);
            int[] parts = new int[6];
            int len = ipData.Length;
            int partCount = 0;
            string buf = "";

            for (int i = 0; i < len && partCount <= 6; i++)
            {
                char ch = Char.Parse(ipData.Substring(i, 1));
                if (Char.IsDigit(ch))
                {
                    buf += ch.ToString();
                }
                else if (ch != ',')
                {
                    throw new IOException("Malformed PASV reply: " + m_reply);
                }

                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        parts[partCount++] = Int32.Parse(buf);
                        buf = "";
                    }
                    catch (Exception)
                    {
                        throw new IOException("Malformed PASV reply: " + m_reply);
                    }
                }
            }

            string ipAddress = parts[0].ToString() + "." + parts[1].ToString() + "." + parts[2].ToString() + "." + parts[3].ToString();
            int port = (parts[4] << 8) + parts[5];
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipAddress), port);

            try
            {
                s.Connect(ep);
            }
            catch (Exception)
            {
                throw new IOException("Can't connect to remote server");
            }
            return s;
        }

        private Socket CreateDataSocketActive()
        {
            Socket dataEndPoint = null;
            // The listener binds to the same local address as the control connection, so the
            // address sent in PORT is reachable on that interface.
            IPAddress localEndPoint = ((IPEndPoint)m_controlSocket.LocalEndPoint).Address;
            try
            {
                dataEndPoint = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 lets the system choose a free port; the backlog of 1 allows the single
                // connection from the server.
                dataEndPoint.Bind(new IPEndPoint(localEndPoint, 0));
                dataEndPoint.Listen(1);
            }
            catch (Exception ex)
            {
                throw new IOException("Unable to initialize data connection.", ex);
            }

            int port = ((IPEndPoint)dataEndPoint.LocalEndPoint).Port;
            string ipAddress = localEndPoint.ToString().Replace(".", ",");
            string portPart = ((byte)(port >> 8)).ToString() + "," + ((byte)(port & 255)).ToString();

            sendCommand("PORT " + ipAddress + "," + portPart);
            if (m_retValue != 200)
            {
                throw CreateFtpException("PORT");
            }

            return dataEndPoint;
        }

        private FtpException CreateFtpException(string command)
        {
            string message = String.Empty;
            if (String.IsNullOrEmpty(m_reply) == false)
            {
                // Strips the code and separator; with an empty reply the message stays empty and
                // the code is 0.
                message = m_reply.Substring(4);
            }
            return new FtpException(m_retValue, command, message);
        }

        // Establish secure connection using TLS/SSL
        private SslStream CreateSecureStream(Stream stream, string remoteHost)
        {
            // leaveInnerStreamOpen is false, so closing the SslStream closes the wrapped stream,
            // and the certificate is checked by CertificateValidationCallback.
            SslStream secureStream = new SslStream(stream, false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
            try
            {
                // The host name passed here is the name the server certificate is checked against.
                secureStream.AuthenticateAsClient(remoteHost);
            }
            catch (Exception ex)
            {
                throw new IOException("Cannot authenticate as client.", ex);
            }
            return secureStream;
        }

        // Create data connection stream; determines if ssl is enabled and returns appropiate stream.
        private Stream CreateDataConnectionStream(Socket dataSocket)
        {
            Stream stream = new NetworkStream(dataSocket, FileAccess.ReadWrite, true);

            if (IsSslOn == true)
            {
                // The host name for the data channel handshake comes from a reverse DNS lookup of
                // the data peer address, so the certificate is checked against that name.
                string host = Dns.GetHostEntry(((IPEndPoint)dataSocket.RemoteEndPoint).Address).HostName;
                stream = CreateSecureStream(stream, host);
            }
            return stream;
        }

        // Determine is ssl/tls is enable for behind-the-scenes data stream
        private bool IsSslOn
        {
            get { return m_controlStream is SslStream; }
        }

        // This is a callback function used to validate the server certificate.
        public static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the certificate only when the policy check reports no errors at all, such as
            // a name mismatch, a chain problem or a missing certificate.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
