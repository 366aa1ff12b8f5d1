namespace Simple.ControlLibrary.EML
{
    /// <summary>How the e-mail input signs in to its IMAP server.</summary>
    public enum EmailAuthenticationType
    {
        /// <summary>User name and password.</summary>
        Basic,
        /// <summary>An OAuth access token (SASL XOAUTH2).</summary>
        OAuth
    }
}
