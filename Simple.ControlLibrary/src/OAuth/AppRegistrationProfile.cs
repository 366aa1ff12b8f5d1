namespace Simple.ControlLibrary.OAuth
{
    /// <summary>The texts and rows the app registration dialog shows for one use of a sign-in service.</summary>
    public class AppRegistrationProfile
    {
        public string Title { get; set; }
        public bool IsSelfService { get; set; }
        public string ContactMessage { get; set; }
        public string Instruction { get; set; }
        public bool ShowAuthModeChoice { get; set; }
        public string UserAuthLabel { get; set; }
        public string AppAuthLabel { get; set; }
        public string UserAuthDescription { get; set; }
        public string AppAuthDescription { get; set; }
        public string RegistrationUrl { get; set; }
        public string HelpUrl { get; set; }
        public string HelpLinkText { get; set; }
        public bool RequiresTenantId { get; set; }
        public bool RequiresClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string RedirectUriNote { get; set; }
        public string AppOnlyNote { get; set; }

        /// <summary>The registration of an app that reads a user's mailbox (delegated sign-in, no app-only mode).</summary>
        public static AppRegistrationProfile ForEmail(OAuthProviderMetadata.Info info, string redirectUri)
        {
            return new AppRegistrationProfile
            {
                Title = info.DisplayName + " App Registration",
                IsSelfService = info.IsSelfService,
                ContactMessage = "Sign-in with " + info.DisplayName + " is set up by your administrator. Contact them to register the app.",
                Instruction = "Register an app with " + info.DisplayName + " that may read mail over IMAP, then enter its details here.",
                ShowAuthModeChoice = false,
                RegistrationUrl = info.RegistrationUrl,
                RequiresTenantId = info.RequiresTenantId,
                RequiresClientSecret = info.RequiresClientSecret,
                RedirectUri = redirectUri,
                RedirectUriNote = "Add this redirect address to the app's desktop (public client) platform."
            };
        }
    }
}
