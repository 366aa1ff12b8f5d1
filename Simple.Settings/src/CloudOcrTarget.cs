/*
 * Converts a cloud OCR choice between a provider and model pair and the single string stored in
 * settings. Format builds "provider|model", a bare provider name or the legacy value. TryParse
 * reverses it, accepting only providers for which WizardCollections.GetCloudOcrModels returns at
 * least one model. IsCloudValue is TryParse with its outputs discarded.
 */
using System;
using System.Collections.Generic;

namespace Simple.Settings
{
    /// <summary>
    /// Encoding of a cloud-OCR selection as "provider|model". The legacy value "AWSText"
    /// stands for AWS Textract text recognition.
    /// </summary>
    public static class CloudOcrTarget
    {
        public const string LegacyAwsTextValue = "AWSText";

        private const char Separator = '|';

        /// <summary>Direct target (provider, model).</summary>
        public static string Format(string provider, string model)
        {
            // An empty provider gives an empty string, which TryParse then rejects.
            if (string.IsNullOrEmpty(provider))
                return string.Empty;
            // Textract with model "Text" or no model collapses to the legacy value, so Format("AWS
            // Textract", "Text") gives "AWSText" and TryParse turns that back into the same pair.
            if (provider == "AWS Textract" &&
                (model == "Text" || string.IsNullOrEmpty(model)))
                return LegacyAwsTextValue;
            if (string.IsNullOrEmpty(model))
                return provider;
            return provider + Separator + model;
        }

        public static bool TryParse(string value, out string provider, out string model)
        {
            provider = string.Empty;
            model = string.Empty;
            if (string.IsNullOrEmpty(value))
                return false;
            // Trimming comes after the empty check, so a whitespace-only value reaches the model
            // lookup as an empty name.
            value = value.Trim();
            if (string.Equals(value, LegacyAwsTextValue, StringComparison.OrdinalIgnoreCase))
            {
                provider = "AWS Textract";
                model = "Text";
                return true;
            }
            int separator = value.IndexOf(Separator);
            // The check is greater than zero, so a provider must come before "|". A value such as
            // "|x" skips this branch and is looked up whole as a bare provider name.
            if (separator > 0)
            {
                string p = value.Substring(0, separator).Trim();
                // Only a known cloud provider claims the "|" form.
                if (WizardCollections.GetCloudOcrModels(p).Count == 0)
                    return false;
                provider = p;
                // The model may come out empty, as for "P|" when P is a known provider.
                model = value.Substring(separator + 1).Trim();
                return true;
            }
            // Bare provider name: use its first model.
            List<string> models = WizardCollections.GetCloudOcrModels(value);
            if (models.Count > 0)
            {
                provider = value;
                // For example, a bare provider whose model list is {A, B} parses as model A.
                model = models[0];
                return true;
            }
            return false;
        }

        public static bool IsCloudValue(string value)
        {
            string provider;
            string model;
            return TryParse(value, out provider, out model);
        }
    }
}
