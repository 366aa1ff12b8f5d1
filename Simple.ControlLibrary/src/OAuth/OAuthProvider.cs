namespace Simple.ControlLibrary.OAuth
{
    /// <summary>The sign-in service an e-mail account's OAuth token comes from.</summary>
    public enum OAuthProvider
    {
        None,
        Microsoft,
        Google
    }
}
