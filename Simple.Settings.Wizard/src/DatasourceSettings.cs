using System.ComponentModel;

namespace Simple.Settings.Wizard
{
 /// <summary>
 /// Business object of the Data Source wizard: the kind of source chosen and the source itself (a
 /// connection string, an Access file or a data source name).
 /// </summary>
 public class DatasourceSettings : INotifyPropertyChanged
  {
  private string _Source = string.Empty;
  private DatasourceType _SourceType = DatasourceType.Default;

  public event PropertyChangedEventHandler PropertyChanged;

  public string Source
   {
   get { return _Source; }
   set { if (_Source != value) { _Source = value ?? string.Empty; PropertyChanged.Notify(() => Source); } }
   }

  public DatasourceType SourceType
   {
   get { return _SourceType; }
   set { if (_SourceType != value) { _SourceType = value; PropertyChanged.Notify(() => SourceType); } }
   }

  /// <summary>Whether the "Default" choice (the job's own data source) is offered.</summary>
  public bool ShowDefault { get; set; }
  }
 }
