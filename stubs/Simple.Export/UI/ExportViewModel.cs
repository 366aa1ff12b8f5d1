// Stand-in for SimpleExport's job editor view-model (see SimpleExport.cs).
namespace Simple.Export.UI
{
    public class ExportViewModel
    {
        public ExportViewModel(ExportSettings settings)
        {
            Settings = settings;
        }

        public ExportSettings Settings { get; private set; }

        /// <summary>The job file the editor saves to.</summary>
        public string JobFile { get; set; }

        public void Save()
        {
            new SimpleExport { Settings = Settings }.JobFileSave(JobFile, Settings.TemplateType);
        }
    }
}
