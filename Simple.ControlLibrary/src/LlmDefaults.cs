using Simple.FileFunctions;

namespace Simple.ControlLibrary
{
    /// <summary>The AI settings this computer gives jobs that use its defaults.</summary>
    public class LlmDefaultSettings
    {
        public string Provider { get; set; }

        public string Endpoint { get; set; }

        public string Model { get; set; }

        public string Key { get; set; }

        /// <summary>Whether a provider and model are set.</summary>
        public bool IsConfigured
        {
            get { return !string.IsNullOrEmpty(Provider) && !string.IsNullOrEmpty(Model); }
        }
    }

    /// <summary>Reads the computer's AI defaults (machine settings JalnoNix\AI; the key stored protected).</summary>
    public static class LlmDefaults
    {
        public static LlmDefaultSettings Read()
        {
            string key = Reg32.GetLMSetting("JalnoNix", "AI", "ApiKey");
            return new LlmDefaultSettings
            {
                Provider = Reg32.GetLMSetting("JalnoNix", "AI", "Provider"),
                Endpoint = Reg32.GetLMSetting("JalnoNix", "AI", "Endpoint"),
                Model = Reg32.GetLMSetting("JalnoNix", "AI", "Model"),
                Key = string.IsNullOrEmpty(key) ? string.Empty : ApiSecretProtection.Unprotect(key)
            };
        }
    }
}
