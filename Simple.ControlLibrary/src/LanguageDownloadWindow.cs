// Stand-in for the language-pack download: the server the packs come from can't be had, so a pack
// that is not on this computer is reported as not available and nothing is fetched.
using System.Linq;
using System.Windows;
using Simple.FileFunctions.LanguagePacks;

namespace Simple.ControlLibrary
{
    /// <summary>Fetches the OCR language pack a user chose, showing the progress.</summary>
    public class LanguageDownloadWindow : Window
    {
        /// <summary>
        /// Whether the pack of language <paramref name="displayName"/> for <paramref name="engine"/>
        /// is installed, fetching it first where it is missing.
        /// </summary>
        public static bool EnsureInstalled(Window owner, string displayName, LanguagePackEngine engine)
        {
            LanguagePack pack = LanguageCatalog.CurrentFor(engine).Packs.FirstOrDefault(p => p.DisplayName == displayName);
            if (pack != null && LanguagePackStore.IsInstalled(pack)) return true;
            Dialogs.MsgBox("The " + displayName + " language pack can't be downloaded: no language-pack server is available to this installation.", "OCR Languages", true);
            return false;
        }
    }
}
