using System.IO;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json.Linq;

namespace Simple.ControlLibrary
{
    /// <summary>A Google Cloud service account key (the JSON file the console hands out); tokens come from Google.Apis.Auth.</summary>
    public class GoogleServiceAccount
    {
        private readonly string _json;

        private GoogleServiceAccount(string json)
        {
            _json = json;
            JObject key = JObject.Parse(json);
            ClientEmail = (string)key["client_email"] ?? string.Empty;
            ProjectId = (string)key["project_id"] ?? string.Empty;
        }

        public string ClientEmail { get; private set; }

        public string ProjectId { get; private set; }

        public static GoogleServiceAccount Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        /// <summary>The account of a key's JSON; throws when it is no service account key.</summary>
        public static GoogleServiceAccount Parse(string json)
        {
            GoogleServiceAccount account = new GoogleServiceAccount(json);
            if (account.ClientEmail.Length == 0) throw new InvalidDataException("The file is not a service account key (it has no client_email).");
            return account;
        }

        /// <summary>An access token for <paramref name="scope"/>, signed with the account's key.</summary>
        public string GetAccessToken(string scope)
        {
            ITokenAccess credential = GoogleCredential.FromJson(_json).CreateScoped(scope);
            return credential.GetAccessTokenForRequestAsync().GetAwaiter().GetResult();
        }
    }
}
