using Simple.ControlLibrary.DatabaseControl;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Simple.Settings.Wizard
{
 /// <summary>
 /// Interaction logic for DatasourceSql.xaml
 /// </summary>
 public partial class DatasourceSql : UserControl
  {
  public DatasourceSql()
   {
   InitializeComponent();

   // React when the database connection succeeds: apply the connected dialect's
   // quoting defaults and let the user know if the quote mode changed.
   sqlControl.ConnectionTested += SqlControl_ConnectionTested;

   // The table picker's own Fetch request loads tables the same way as the Load
   // button. Reusing cmdLoadSQL_Click (which ignores its parameters) keeps one
   // loading code path for both buttons.
   tableControl.ObjectListRequested += (s, e) => cmdLoadSQL_Click(s, null);
   }

  /// <summary>
  /// Applies the quoting defaults for the connected database and shows a message only when the
  /// quote style really changed.
  /// </summary>
  private void SqlControl_ConnectionTested(object sender, ConnectionTestedEventArgs e)
   {
   if (WizardReferences.UserSettingsRef == null) return;
   // Dialects that are not actionable are ignored, so the quote style is left as it is.
   if (!SqlDialectRules.IsActionable(e.Dialect)) return;

   // Only tell the user when applying the dialect's defaults actually changed
   // the quote style.
   Database db = WizardReferences.UserSettingsRef.ConfigFile.Job.Database;

   // Kept so the result can be compared after the defaults are applied; ApplyDialectDefaults
   // returning true alone is not enough to show the message.
   SqlQuoteStyle before = db.QuoteStyle;

   if (db.ApplyDialectDefaults(e.Dialect, includeDateChar: true) && before != db.QuoteStyle)
    {
    MessageBox.Show(
     $"Connected to {SqlDialectRules.DisplayName(e.Dialect)}.{Environment.NewLine}{Environment.NewLine}" +
     $"Field and table names will now be quoted with {DescribeQuoting(db.QuoteStyle)}, which is what " +
     $"this database requires. You can change this under Advanced settings.",
     "Database Compatibility",
     MessageBoxButton.OK, MessageBoxImage.Information);
    }
   }

  /// <summary>
  /// Any style other than these three, including new enum values, is described as no quoting.
  /// </summary>
  private static string DescribeQuoting(SqlQuoteStyle style)
   {
   switch (style)
    {
    case SqlQuoteStyle.QuotedIdentifier: return "double quotes";
    case SqlQuoteStyle.Backticks: return "backticks";
    case SqlQuoteStyle.Brackets: return "square brackets";
    default: return "no quoting";
    }
   }

  /// <summary>
  /// Also runs from the table picker's Fetch request with a null event argument, so e must not be
  /// used here.
  /// </summary>
  private void cmdLoadSQL_Click(object sender, RoutedEventArgs e)
   {
   if (sqlControl.DataSource.Trim().Length == 0) return;
   // The old table and field lists are cleared before loading, so tables from an earlier
   // connection are not mixed in.
   tableControl.TableFields = new Dictionary<string, List<string>>();
   tableControl.Fields = new List<string>();

   tableControl.LoadSqlDatabase(sqlControl.DataSource, WizardReferences.GetActiveTables(), WizardReferences.UserSettingsRef.ConfigFile.Job.Database.DataTable);
   // The selection is reset after loading, because the old table may not exist in the new list.
   tableControl.Table = string.Empty;
   tableControl.TableSelectedIndex = -1;

   // Once the table picker has connected, apply the same quote-mode suggestion
   // for the dialect it found.
   if (SqlDialectRules.IsActionable(tableControl.Dialect) && WizardReferences.UserSettingsRef != null)
    {
    WizardReferences.UserSettingsRef.ConfigFile.Job.Database.ApplyDialectDefaults(
     tableControl.Dialect, includeDateChar: true);
    }
   }
  }
 }
