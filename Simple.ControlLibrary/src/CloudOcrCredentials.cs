using Simple.FileFunctions;

namespace Simple.ControlLibrary
{
    /// <summary>An endpoint and key of a cloud OCR service (the key may be a service account's JSON).</summary>
    public class CloudOcrCredential
    {
        public string Endpoint { get; set; }

        public string Key { get; set; }
    }

    /// <summary>Names of the per-provider cloud OCR settings.</summary>
    public static class CloudOcrSetting
    {
        /// <summary>The setting that holds the processor used for <paramref name="model"/>.</summary>
        public static string Processor(string model)
        {
            return "processor." + (model ?? string.Empty);
        }
    }

    /// <summary>
    /// The cloud OCR credentials and settings of this computer's user, per provider, kept in the
    /// user's settings (section CloudOcr\&lt;provider&gt;); keys are stored protected.
    /// </summary>
    public static class CloudOcrCredentials
    {
        private static string Section(string provider)
        {
            return "CloudOcr\\" + provider;
        }

        public static CloudOcrCredential Read(string provider)
        {
            string key = Reg32.GetVBSetting("Key", Section(provider), string.Empty);
            return new CloudOcrCredential
            {
                Endpoint = Reg32.GetVBSetting("Endpoint", Section(provider), string.Empty),
                Key = string.IsNullOrEmpty(key) ? string.Empty : ApiSecretProtection.Unprotect(key)
            };
        }

        public static void Write(string provider, string endpoint, string key)
        {
            Reg32.SetVBSetting("Endpoint", Section(provider), endpoint ?? string.Empty);
            Reg32.SetVBSetting("Key", Section(provider), string.IsNullOrEmpty(key) ? string.Empty : ApiSecretProtection.Protect(key));
        }

        public static string ReadSetting(string provider, string name)
        {
            return Reg32.GetVBSetting(name, Section(provider), string.Empty);
        }

        public static void WriteSetting(string provider, string name, string value)
        {
            Reg32.SetVBSetting(name, Section(provider), value ?? string.Empty);
        }
    }
}
