using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Simple.ControlLibrary.OAuth;
using Simple.FileFunctions;

namespace Simple.ControlLibrary.EML
{
    /// <summary>
    /// The IMAP side of the e-mail input: reaches the job's mail server and signs in with the
    /// user's password or an OAuth access token. The protocol is MailKit's.
    /// </summary>
    public class IMAPClient
    {
        /// <summary>Port of IMAP over TLS, used when <see cref="Server"/> names none.</summary>
        public const int DefaultPort = 993;

        public IMAPClient()
        {
            StatusMessage = string.Empty;
        }

        public IMAPClient(string server, string user, string pwd)
            : this()
        {
            Server = server;
            User = user;
            Pwd = pwd;
        }

        /// <summary>The server as <c>host</c> or <c>host:port</c>. Port 993 is TLS from the start; any other port uses STARTTLS where the server offers it.</summary>
        public string Server { get; set; }

        public string User { get; set; }

        public string Pwd { get; set; }

        public EmailAuthenticationType AuthType { get; set; }

        public OAuthProvider Provider { get; set; }

        /// <summary>Gives the access token for an OAuth sign-in.</summary>
        public Func<string> TokenProvider { get; set; }

        /// <summary>What the last connection attempt ended with.</summary>
        public string StatusMessage { get; private set; }

        /// <summary>Connects and signs in, then signs out again; false (with <see cref="StatusMessage"/> saying why) when either fails.</summary>
        public bool TestConnection()
        {
            try
            {
                using (ImapClient client = Connect())
                {
                    client.Disconnect(true);
                }
                StatusMessage = "Connected to " + Server + ".";
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
                Diag.Warn("IMAP connection to " + Server + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>One mailbox folder: its full name, its own name and how deep it is nested.</summary>
        public sealed class FolderInfo
        {
            public string Name { get; set; }

            public string ShortName { get; set; }

            public int NestingLevel { get; set; }
        }

        /// <summary>The folders of the user's mailbox (INBOX first, then by name). Throws when the server can't be reached.</summary>
        public List<FolderInfo> GetFolders()
        {
            using (ImapClient client = Connect())
            {
                List<IMailFolder> folders = new List<IMailFolder> { client.Inbox };
                foreach (FolderNamespace space in client.PersonalNamespaces)
                {
                    folders.AddRange(client.GetFolders(space, false));
                }
                List<FolderInfo> result = folders
                    .Where(f => !f.Attributes.HasFlag(FolderAttributes.NonExistent))
                    .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .Select(f => new FolderInfo
                    {
                        Name = f.FullName,
                        ShortName = f.Name,
                        NestingLevel = f.DirectorySeparator == '\0' ? 0 : f.FullName.Count(c => c == f.DirectorySeparator)
                    })
                    .OrderBy(f => f.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                client.Disconnect(true);
                return result;
            }
        }

        private ImapClient Connect()
        {
            if (string.IsNullOrWhiteSpace(Server)) throw new InvalidOperationException("No mail server is set.");

            string host = Server.Trim();
            int port = DefaultPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out port))
            {
                host = host.Substring(0, colon);
            }
            else
            {
                port = DefaultPort;
            }

            ImapClient client = new ImapClient();
            try
            {
                client.Connect(host, port, port == DefaultPort ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                if (AuthType == EmailAuthenticationType.OAuth)
                {
                    if (TokenProvider == null) throw new InvalidOperationException("The account is not signed in.");
                    client.Authenticate(new SaslMechanismOAuth2(User, TokenProvider()));
                }
                else
                {
                    client.Authenticate(User ?? string.Empty, Pwd ?? string.Empty);
                }
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }
}
