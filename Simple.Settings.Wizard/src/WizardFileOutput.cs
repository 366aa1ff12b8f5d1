/*
 * File output step. The control builds its instruction text from a ToolTips string filled with an
 * OEM name, and rebuilds it whenever the tooltip language changes. SharePoint combos hand their
 * work to UserSettings: opening a drop-down loads sites or libraries, and a selection passes on
 * the picked item. The folder button browses folders through a client created from those settings.
 * The web upload box notifies the settings on each edit, and a tag menu inserts tokens at the
 * caret. The view model is always valid and shows the SharePoint section only while the job's
 * UseSharePoint flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Simple.ControlLibrary.Wizard.Models;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
   /// <summary>
   /// Interaction logic for WizardFileOutput.xaml
   /// </summary>
   public partial class WizardFileOutput : UserControl
   {
      public WizardFileOutput()
      {
         InitializeComponent();
         ApplyText();
         // LanguageChanged is static, so it keeps this control reachable; the Unloaded handler
         // removes the subscription to let the control go.
         ToolTips.LanguageChanged += OnLanguageChanged;
         this.Unloaded += delegate
         {
            ToolTips.LanguageChanged -= OnLanguageChanged;
         };
         // ComboBox has no TextChanged event of its own, so the routed event
         // of its editable text box is handled here.
         SharePointSiteCombo.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler(SharePointSiteCombo_TextChanged));
      }

      private void SharePointSiteCombo_TextChanged(object sender, TextChangedEventArgs e)
      {
         // With no view model yet set as DataContext, typing does nothing.
         UserSettings settings = ViewModel?.BusinessObject;
         if (settings == null)
            return;

         // Opens the drop-down while the user types a search that has matches.
         if (!string.IsNullOrEmpty(settings.SharePointSiteSearchText) && settings.SharePointSites.Count > 0)
            SharePointSiteCombo.IsDropDownOpen = true;
      }

      private void OnLanguageChanged(object sender, EventArgs e)
      {
         ApplyText();
      }

      private void ApplyText()
      {
         string toolName = Reg32.GetOEMName("JalnoNix");
         // GetString yields an empty string for a missing key, so the text is then empty. The OEM
         // name fills placeholder {0} of the translated text.
         Instructions.Text = string.Format(ToolTips.GetString("Instructions_FileOutput"), toolName);
      }

      // The step's view model; null until the DataContext is set.
      private WizardFileOutputVM ViewModel
      {
         get { return this.DataContext as WizardFileOutputVM; }
      }

      private void SharePointSiteCombo_DropDownOpened(object sender, EventArgs e)
      {
         // Sites are reloaded on every open; the null-conditional skips the whole call when there
         // is no view model.
         ViewModel?.BusinessObject.LoadSharePointSites();
      }

      private void SharePointSiteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // AddedItems is empty when the selection is cleared, so the settings then receive null.
         UserSettings.SharePointPickerItem picked = e.AddedItems.Count > 0 ? e.AddedItems[0] as UserSettings.SharePointPickerItem : null;
         ViewModel?.BusinessObject.SharePointSiteSelected(picked);
      }

      private void SharePointLibraryCombo_DropDownOpened(object sender, EventArgs e)
      {
         UserSettings settings = ViewModel?.BusinessObject;
         // Unlike sites, libraries load only while the list is empty, so reopening keeps the list
         // already fetched.
         if (settings != null && settings.SharePointLibraries.Count == 0)
            settings.LoadSharePointLibraries();
      }

      private void SharePointLibraryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         UserSettings.SharePointPickerItem picked = e.AddedItems.Count > 0 ? e.AddedItems[0] as UserSettings.SharePointPickerItem : null;
         ViewModel?.BusinessObject.SharePointLibrarySelected(picked);
      }

      // Picks the upload folder in the chosen library.
      private void SharePointFolderButton_Click(object sender, RoutedEventArgs e)
      {
         UserSettings settings = ViewModel?.BusinessObject;
         if (settings == null)
            return;
         Advanced advanced = settings.ConfigFile.Job.Advanced;
         Simple.SharePoint.SimpleSharePoint client = settings.CreateSharePointClient();
         // The lambda captures the client and the Advanced object, so each folder listing reads
         // SharePointDriveId at the moment the dialog asks for a path's subfolders.
         SharePointFolderBrowserDialog dialog = new SharePointFolderBrowserDialog(advanced.SharePointLibraryName, advanced.SharePointFolderPath,
            path => client.ListFolders(advanced.SharePointDriveId, path)) { Owner = Window.GetWindow(this) };
         // Only OK changes the folder path; cancelling leaves it as it was.
         if (dialog.ShowDialog() == true)
            advanced.SharePointFolderPath = dialog.SelectedFolderPath;
      }

      // Lets the settings know the upload address has changed.
      private void WebUploadUrl_TextChanged(object sender, TextChangedEventArgs e)
      {
         ViewModel?.BusinessObject.NotifyWebUploadChanged();
      }

      // Shows the tokens that can be inserted into the upload address.
      private void WebUploadTagButton_Click(object sender, RoutedEventArgs e)
      {
         UserSettings settings = ViewModel?.BusinessObject;
         if (settings == null || WebUploadTagMenu == null)
            return;

         // ItemsSource is reassigned on each click, so the menu lists the tokens as they are now.
         WebUploadTagMenu.ItemsSource = settings.WebUploadTokens;
         WebUploadTagMenu.PlacementTarget = WebUploadTagButton;
         WebUploadTagMenu.Placement = PlacementMode.Bottom;
         WebUploadTagMenu.IsOpen = true;
      }

      private void WebUploadTag_Click(object sender, RoutedEventArgs e)
      {
         MenuItem menuItem = sender as MenuItem;
         // Each menu item carries its token in Tag; an item without a string tag is ignored.
         string token = menuItem?.Tag as string;
         if (string.IsNullOrEmpty(token))
            return;

         TextBox box = WebUploadUrlText;
         // Example: Text "site/old" with SelectionStart 5 and SelectionLength 3, inserting
         // "TOKEN", gives "site/TOKEN" with the caret at 10.
         int caret = box.SelectionStart;
         // The token replaces the selection and the caret ends up right after
         // it, so a second tag never lands inside the first one.
         box.Text = box.Text.Remove(caret, box.SelectionLength).Insert(caret, token);
         box.CaretIndex = caret + token.Length;
         // Focus goes back to the address box after the menu click, so the user can keep typing.
         box.Focus();
      }
   }

   class WizardFileOutputVM : WizardStepViewModelBase<UserSettings>
   {
      public WizardFileOutputVM(UserSettings u) : base(u)
      {
         IsCurrentStep = true;
      }

      public override string DisplayName
      {
         get { return "File Output"; }
      }

      public override bool IsValid()
      {
         // No checks are made on output settings, so this step never blocks navigation.
         return true;
      }

      public System.Windows.Visibility ShowSharePoint
      {
         get
         {
            // Collapsed rather than Hidden, so the SharePoint section takes no layout space while
            // it is off.
            if (this.BusinessObject.ConfigFile.Job.Advanced.UseSharePoint)
               return System.Windows.Visibility.Visible;
            else
               return System.Windows.Visibility.Collapsed;
         }
      }

      protected override void OnPropertyChanged(string propertyName)
      {
         base.OnPropertyChanged(propertyName);
      }
   }
}
