using System.Windows.Controls;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
 /// <summary>
 /// Data Source wizard step for an ODBC data source name.
 /// </summary>
 public partial class DatasourceDsn : UserControl
  {
  public DatasourceDsn()
   {
   InitializeComponent();
   cboSource.ItemsSource = ODBCHelper.GetDSNList();
   }
  }
 }
