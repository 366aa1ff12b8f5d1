/*
 * Builds the wizard's tooltip resources from the XAML defaults, then overlays a Spanish or French
 * copy when the current UI culture calls for one. The base entries load first, so the overlay
 * replaces only the keys the translation defines.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Simple.Wizard
{
    public partial class ToolTips : ResourceDictionary
    {
        public ToolTips()
        {
            InitializeComponent();
            MergeTranslation(System.Globalization.CultureInfo.CurrentUICulture);
        }

        private void MergeTranslation(CultureInfo culture)
        {
            string source = TranslationFor(culture);
            // Null from TranslationFor means the culture has no translation, and the base entries
            // stand.
            if (string.IsNullOrEmpty(source))
            {
                return;
            }

            try
            {
                // Translated entries are copied over the base ones. A key missing from the
                // translation still resolves to the base tooltip.
                var translation = new ResourceDictionary
                {
                    Source = new Uri("/SimpleWizard;component/" + source, UriKind.Relative)
                };
                foreach (object key in translation.Keys)
                {
                    this[key] = translation[key];
                }
            }
            catch (Exception)
            {
                // Fall back to base tooltips if translation fails
            }
        }

        private static string TranslationFor(CultureInfo culture)
        {
            if (culture == null)
            {
                return null;
            }

            // Matches on the two-letter language code only, so es-MX and es-ES both get the
            // Spanish file; the code is lower-cased before matching.
            switch (culture.TwoLetterISOLanguageName.ToLowerInvariant())
            {
                case "es":
                    return "ToolTips.es.xaml";
                case "fr":
                    return "ToolTips.fr.xaml";
                default:
                    return null;
            }
        }
    }
}
