using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Simple.FileFunctions;
namespace Simple.Settings.Wizard
{
   public partial class ToolTips : ResourceDictionary
   {

      /// <summary>
      /// Registered by weak reference so SetLanguage can reach this instance without keeping it
      /// alive. ApplyLanguage runs after InitializeComponent because it reads the merged base
      /// dictionary that the XAML loads.
      /// </summary>
      public ToolTips()
      {
         this.InitializeComponent();
         lock (_Lock)
            _Instances.Add(new System.WeakReference(this));
         this.ApplyLanguage();
      }

      // Languages the tooltips can be shown in.
      private static readonly ReadOnlyCollection<ToolTipLanguage> _AvailableLanguages = new ReadOnlyCollection<ToolTipLanguage>(new List<ToolTipLanguage>
      {
         new ToolTipLanguage(string.Empty, "Automatic (Windows language)", null),
         new ToolTipLanguage("en", "English", null),
         new ToolTipLanguage("es", "Español", "ToolTips.es.xaml"),
         new ToolTipLanguage("fr", "Français", "ToolTips.fr.xaml"),
         new ToolTipLanguage("ar", "العربية", "ToolTips.ar.xaml")
      });

      // Every live ToolTips instance; SetLanguage walks this list so a new
      // language reaches them all, not just the first one created.
      private static readonly List<System.WeakReference> _Instances = new List<System.WeakReference>();
      private static readonly object _Lock = new object();
      private static string _Language = string.Empty;

      public static ReadOnlyCollection<ToolTipLanguage> AvailableLanguages
      {
         get { return _AvailableLanguages; }
      }

      // The language the user picked (a code such as "en"), or empty when the
      // tooltips follow the Windows display language.
      public static string Language
      {
         get { return _Language; }
      }

      /// <summary>
      /// Switches every ToolTips instance to another language. Pass an empty
      /// string to follow the Windows display language again.
      /// </summary>
      public static void SetLanguage(string language)
      {
         // Null is treated like empty, meaning follow the Windows display language.
         language = language ?? string.Empty;
         // The comparison ignores case, so switching from "en" to "EN" does not re-apply anything
         // or raise LanguageChanged.
         if (!string.Equals(language, _Language, StringComparison.OrdinalIgnoreCase))
         {
            _Language = language;
            // Live instances are gathered under the lock and updated outside it, so ApplyLanguage
            // never runs while the lock is held. The loop counts down so RemoveAt does not skip
            // the next entry.
            List<ToolTips> liveInstances = new List<ToolTips>();
            lock (_Lock)
            {
               for (int i = _Instances.Count - 1; i >= 0; i--)
               {
                  ToolTips instance = _Instances[i].Target as ToolTips;
                  if (instance == null)
                     _Instances.RemoveAt(i);
                  else
                     liveInstances.Add(instance);
               }
            }

            foreach (ToolTips instance in liveInstances)
               instance.ApplyLanguage();

            // The handler is copied first, so it cannot become null between the check and the
            // call.
            EventHandler handler = LanguageChanged;
            if (handler != null)
               handler(null, EventArgs.Empty);
         }
      }

      public static event EventHandler LanguageChanged;


      // The keys each instance has pulled from its translation dictionary, so the
      // translation can be replaced cleanly when the language changes.
      private readonly List<object> _Translated = new List<object>();

      /// <summary>
      /// Re-applies the stock English tips over any translation, then lays the
      /// chosen language's dictionary over the top.
      /// </summary>
      private void ApplyLanguage()
      {
         try
         {
            // Back to the stock tips first: this is what restores English, and it
            // is what clears a previous translation when the language changes.
            ResourceDictionary baseDictionary = this.MergedDictionaries.Count > 0 ? this.MergedDictionaries[0] : null;
            foreach (object key in _Translated)
            {
               if (baseDictionary != null && baseDictionary.Contains(key))
                  this[key] = baseDictionary[key];
               else
                  this.Remove(key);
            }
            _Translated.Clear();

            string dictionaryFile = DictionaryFor(EffectiveLanguage());
            if (string.IsNullOrEmpty(dictionaryFile))
               return;  // English - the base dictionary is all there is.

            // Keys are recorded as they are copied. If loading fails partway, the next call can
            // still undo the keys that were already applied.
            ResourceDictionary translation = new ResourceDictionary();
            translation.Source = new Uri("/Simple.Settings.Wizard;component/" + dictionaryFile, UriKind.Relative);
            foreach (System.Collections.DictionaryEntry entry in translation)
            {
               this[entry.Key] = entry.Value;
               _Translated.Add(entry.Key);
            }
         }
         catch (Exception)
         {
            // A missing or unreadable translation must never take the tool down:
            // the stock English tips are still there underneath.
         }
      }

      // The language actually in effect - the picked language, or the Windows
      // display language when the user asked to follow it. Empty means English.
      private static string EffectiveLanguage()
      {
         if (!string.IsNullOrEmpty(_Language))
            return _Language;
         CultureInfo ui = CultureInfo.CurrentUICulture;
         // A culture such as "fr-FR" gives "fr" here.
         return ui != null ? ui.TwoLetterISOLanguageName : string.Empty;
      }

      // The dictionary file for a language code: the first entry that matches it
      // and ships a dictionary file. Null means there is nothing to merge.
      private static string DictionaryFor(string language)
      {
         if (string.IsNullOrEmpty(language))
            return null;
         // A culture code ("fr-FR") maps to its two letter name.
         if (language.Length > 2)
            language = language.Substring(0, 2);

         foreach (ToolTipLanguage entry in _AvailableLanguages)
         {
            // This skips the "Automatic" entry, whose code is empty.
            if (string.IsNullOrEmpty(entry.Code))
               continue;
            if (string.Equals(entry.Code, language, StringComparison.OrdinalIgnoreCase))
               return entry.Dictionary;
         }
         return null;
      }

      /// <summary>
      /// Created on first use. It registers itself like any other instance, so it follows language
      /// changes.
      /// </summary>
      private static ToolTips _Lookup;

      public static string GetString(string key)
      {
         try
         {
            if (_Lookup == null)
               _Lookup = new ToolTips();
            object tip = _Lookup[key];
            // A missing key, or any failure below, gives an empty string rather than an exception.
            return tip == null ? string.Empty : tip.ToString();
         }
         catch (Exception)
         {
            return string.Empty;
         }
      }
   }
}
