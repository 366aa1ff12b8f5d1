/*
 * Shows a dialog that picks an OCR engine from three choices and a language, filled in from the
 * application settings and written back to them only when OK is clicked. Choosing an engine
 * refills the language list from that engine, and the language text is kept across each refill.
 * Because the language box is editable, a language not in the list can still be typed and saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Simple.OCREdit;

namespace Simple.ImageControls
{
    /// <summary>
    /// Chooses the viewer's OCR engine and language (its own settings OCREngine and OCRLanguage);
    /// the languages offered are those of the engine chosen. OK saves them.
    /// </summary>
    public class OCRSettings : Window
    {
        private readonly ComboBox _engine = new ComboBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly ComboBox _language = new ComboBox { Margin = new Thickness(0, 2, 0, 6), IsEditable = true };

        public OCRSettings()
        {
            Title = "OCR Settings";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            foreach (OCREngines engine in new[] { OCREngines.Tesseract, OCREngines.SimpleOCR, OCREngines.FineReader })
            {
                _engine.Items.Add(engine);
            }
            // The handler is attached before the stored engine is selected, so that first
            // selection already fills the language list.
            _engine.SelectionChanged += (s, e) => FillLanguages();
            // A stored code that is none of the three listed engines, for example 5, matches no
            // item, so nothing is selected and the language list stays empty.
            _engine.SelectedItem = (OCREngines)Properties.Settings.Default.OCREngine;
            _language.Text = Properties.Settings.Default.OCRLanguage;
            Button ok = new Button { Content = "OK", IsDefault = true, Width = 75, Margin = new Thickness(0, 0, 6, 0) };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Width = 75 };
            ok.Click += (s, e) =>
            {
                // With no engine selected, the stored engine code is left as it was.
                if (_engine.SelectedItem != null)
                {
                    Properties.Settings.Default.OCREngine = (int)(OCREngines)_engine.SelectedItem;
                }
                Properties.Settings.Default.OCRLanguage = _language.Text;
                Properties.Settings.Default.Save();
                DialogResult = true;
            };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "OCR engine" });
            panel.Children.Add(_engine);
            panel.Children.Add(new TextBlock { Text = "Language" });
            panel.Children.Add(_language);
            panel.Children.Add(buttons);
            Content = panel;
        }

        private void FillLanguages()
        {
            // The current text is held across clearing and refilling the items so the chosen
            // language is not lost.
            string language = _language.Text;
            _language.Items.Clear();
            try
            {
                using (OCREditor ocr = new OCREditor((OCREngines)_engine.SelectedItem))
                {
                    foreach (string name in ocr.GetLanguageList())
                    {
                        _language.Items.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure only logs a warning, so the list stays empty and the language can
                // still be typed.
                FileFunctions.Diag.Warn("OCR languages: " + ex.Message);
            }
            _language.Text = language;
        }
    }
}
