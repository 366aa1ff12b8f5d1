using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
   /// <summary>
   /// Interaction logic for WizardExportAndLogging.xaml
   /// </summary>
   public partial class WizardExportAndLogging : UserControl
   {
      public WizardExportAndLogging()
      {
         InitializeComponent();
      }
   }

   class WizardExportAndLoggingVM : WizardStepViewModelBase<UserSettings>
   {
      System.Windows.Media.LinearGradientBrush lgb = null;

      // "(None)" is the default, so the platform-compatibility settings are
      // left alone until the user actually chooses one.
      private string _SelectedImportPlatform = "(None)";

      public WizardExportAndLoggingVM(UserSettings u)
         : base(u)
      {
         IsCurrentStep = true;
      }

      public override string DisplayName
      {
         get { return "Index & Batch Logs"; }
      }

      public List<string> ImportPlatformList
      {
         get { return ImportPlatforms.Names; }
      }

      public string SelectedImportPlatform
      {
         get { return _SelectedImportPlatform; }
         set
         {
            // The equality guard stops the refresh raised below from re-running this logic for an
            // unchanged value.
            if (_SelectedImportPlatform != value)
            {
               // Anything that is not a platform, such as "(None)", means nothing
               // was chosen: leave the platform-compatibility settings alone.
               if (!ImportPlatforms.IsPlatform(value))
               {
                  _SelectedImportPlatform = "(None)";
                  // Reset the combo to match the reverted value.
                  RefreshSelectedImportPlatform();
                  return;
               }

               // Answering No reverts to "(None)" and changes no settings.
               if (Dialogs.MsgBoxYesNo("Update logging and output settings for compatibility with " + value + "?" + Environment.NewLine + Environment.NewLine + ImportPlatforms.Describe(value),
                            "Import Compatibility") == true)
               {
                  // QuickBooks needs a procedure to post with - get it before
                  // anything is saved, and back out if the user cancels.
                  if (value == "QuickBooks (SDK/API)" && !ChooseQuickBooksProcedure())
                  {
                     _SelectedImportPlatform = "(None)";
                     RefreshSelectedImportPlatform();
                     return;
                  }

                  _SelectedImportPlatform = value;
                  ImportPlatforms.Apply(this.BusinessObject.ConfigFile, value);
                  // Recalculates after Apply so the derived fields match the new platform
                  // settings.
                  this.BusinessObject.CalcFields(true);

                  // The template is copied only when there is no warning; a warning replaces that
                  // step.
                  string warning = ImportPlatforms.Warn(this.BusinessObject.ConfigFile, value);
                  if (!string.IsNullOrEmpty(warning))
                     Dialogs.MsgBox(warning, "Import Compatibility");
                  else
                     SetCustomExportTemplate(value);

                  this.OnPropertyChanged("SelectedImportPlatform");
                  // Apply may change TransformLog, which decides the border brush.
                  this.OnPropertyChanged("ExportBrush");
               }
               else
               {
                  _SelectedImportPlatform = "(None)";
                  RefreshSelectedImportPlatform();
               }
            }
         }
      }

      // Sets the output template that writes the import file the chosen platform
      // reads.
      private void SetCustomExportTemplate(string platform)
      {
         string template = ImportPlatforms.TemplateFile(platform);
         if (string.IsNullOrEmpty(template))
            return;

         if (this.BusinessObject.CopyTemplateCommand.CanExecute(template))
            this.BusinessObject.CopyTemplateCommand.Execute(template);
      }

      // Lets the user create a new QuickBooks procedure or pick an existing one,
      // and records it as the batch post-processing procedure.
      //
      // Returns false when the user cancels, so the platform choice is not saved.
      private bool ChooseQuickBooksProcedure()
      {
         string filter = WorkflowFileType.FileFilter;
         // null means Cancel, true means Yes (create a procedure), false means No (pick an
         // existing one).
         bool? create = Dialogs.MsgBoxYesNoCancel(
              "Create a new QuickBooks procedure for this job?" + Environment.NewLine + Environment.NewLine +
              "Yes - create one that already has this job's index fields." + Environment.NewLine +
              "No - choose a procedure that already exists.",
              "QuickBooks");

         if (create == null)
            return false;

         string jobPath = this.BusinessObject.ConfigFilePath;
         string path;
         if (create == true)
         {
            // A job at C:\Jobs\Invoices.xyz suggests C:\Jobs\Invoices.siw.
            path = Dialogs.SaveDialog(SuggestedProcedurePath(jobPath), filter, ".siw");
            if (string.IsNullOrEmpty(path))
               return false;

            if (!CreateQuickBooksProcedure(path))
               return false;
         }
         else
         {
            // With no job path, the dialog opens with an empty start folder.
            path = Dialogs.OpenDialog(string.IsNullOrEmpty(jobPath) ? string.Empty : System.IO.Path.GetDirectoryName(jobPath), filter, ".siw");
            if (string.IsNullOrEmpty(path))
               return false;
         }

         // PostProc is written only after a procedure file exists or has been picked.
         this.BusinessObject.ConfigFile.Job.Batch.PostProc = RelativeToJob(path, jobPath);
         this.OnPropertyChanged("SelectedImportPlatform");
         return true;
      }

      // When the job has a folder, the procedure path gets the default folder
      // keywords inserted instead of being kept as a full path.
      private static string RelativeToJob(string procedurePath, string jobPath)
      {
         // A job without a folder keeps the full procedure path.
         if (string.IsNullOrWhiteSpace(jobPath) || string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(jobPath)))
            return procedurePath;
         return Folders.InsertKeywordsForDefaultFolders(procedurePath, jobPath);
      }

      // Put a new procedure where the job already lives, named after it.
      private static string SuggestedProcedurePath(string jobPath)
      {
         // An unsaved job gets a bare file name.
         if (string.IsNullOrWhiteSpace(jobPath))
            return "Send to QuickBooks.siw";

         string folder = System.IO.Path.GetDirectoryName(jobPath);
         string name = System.IO.Path.GetFileNameWithoutExtension(jobPath);
         if (string.IsNullOrWhiteSpace(name))
            name = "Send to QuickBooks";
         return System.IO.Path.Combine(folder ?? string.Empty, name + ".siw");
      }

      // Creates a procedure that already lists the job's own index fields, so
      // only the QuickBooks record type and the mapping are left to the user.
      private bool CreateQuickBooksProcedure(string path)
      {
         try
         {
            List<string> names = new List<string>();
            List<string> tableNames = new List<string>();
            foreach (IndexField field in this.BusinessObject.ConfigFile.Job.Index.FieldList)
            {
               if (string.IsNullOrWhiteSpace(field.Name))
                  continue;

               names.Add(field.Name);

               // Table fields give the line items.
               if (field.Type == FieldType.Table.ToString())
                  tableNames.Add(field.Name);
            }

            // The procedure is named after its file name without the extension.
            WorkflowJobWriter.CreateQuickBooksJob(path, System.IO.Path.GetFileNameWithoutExtension(path), names, tableNames);

            Dialogs.MsgBox(
               "Created " + System.IO.Path.GetFileName(path) + "." + Environment.NewLine +
               Environment.NewLine +
               "Open it in " + Reg32.GetOEMName("SimpleWorkflow") + " to choose the QuickBooks record type and finish the field mapping." + Environment.NewLine +
               Environment.NewLine +
               "Each index field is already listed, so you only need to pick what it maps to in QuickBooks.",
               "QuickBooks");
            return true;
         }
         catch (Exception ex)
         {
            // Any failure is reported and returns false, which backs out the platform choice.
            Dialogs.MsgBox("Could not create the procedure: " + ex.Message, "QuickBooks", true);
            return false;
         }
      }

      // The combo shows what this property returns; raising it refreshes the combo.
      // Done from the Dispatcher, so a revert made while the combo is still
      // mid-change settles on "(None)".
      private void RefreshSelectedImportPlatform()
      {
         Action refresh = () => { this.OnPropertyChanged("SelectedImportPlatform"); };
         if (Application.Current != null && Application.Current.Dispatcher != null)
            Application.Current.Dispatcher.BeginInvoke(refresh, System.Windows.Threading.DispatcherPriority.Background);
         else
            refresh();
      }

      public System.Windows.Media.Brush ExportBrush
      {
         get
         {
            // A transform log ending in ".set" (case-sensitive) gives a red border and also makes
            // IsValid fail.
            if (this.BusinessObject.ConfigFile.Job.Log.TransformLog.EndsWith(".set"))
               return Brushes.Red;
            else
            {
               // Built once and reused. With absolute mapping over 20 pixels, the stops at 0.05
               // and 0.07 fall at 1 and 1.4 pixels, giving a thin dark top edge.
               if (lgb == null)
               {
                  lgb = new LinearGradientBrush();
                  lgb.MappingMode = BrushMappingMode.Absolute;
                  lgb.EndPoint = new Point(0, 20);
                  lgb.GradientStops.Add(new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFABADB3"), 0.05));
                  lgb.GradientStops.Add(new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE2E3EA"), 0.07));
                  lgb.GradientStops.Add(new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE3E9EF"), 1));
               }
               return lgb;
            }
         }
      }

      public override bool IsValid()
      {
         // Raised on every validity check so the border follows the current TransformLog.
         this.OnPropertyChanged("ExportBrush");

         if (this.BusinessObject.ConfigFile.Job.Log.TransformLog.EndsWith(".set"))
            return false;

         return true;
      }

      protected override void OnPropertyChanged(string propertyName)
      {
         base.OnPropertyChanged(propertyName);
      }
   }
}
