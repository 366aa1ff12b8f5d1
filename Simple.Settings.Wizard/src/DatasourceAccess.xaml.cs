using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary;

namespace Simple.Settings.Wizard
{
 /// <summary>
 /// Data Source wizard step for a Microsoft Access file.
 /// </summary>
 public partial class DatasourceAccess : UserControl
  {
  public DatasourceAccess()
   {
   InitializeComponent();
   }

  private void cmdBrowse_Click(object sender, RoutedEventArgs e)
   {
   string path = Dialogs.OpenDialog(txtSource.Text, "Access databases (*.mdb;*.accdb)|*.mdb;*.accdb|All files (*.*)|*.*", ".accdb");
   if (!string.IsNullOrEmpty(path)) txtSource.Text = path;
   }
  }
 }
