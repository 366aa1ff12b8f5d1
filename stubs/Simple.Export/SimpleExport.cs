// Stand-in for SimpleExport, the export program (a separate product) whose job files the settings
// wizard creates and edits: a job (.sej) or template (.set) file holds the export settings as XML.
// The conversion engine itself is not rebuilt; only the members the settings part calls.
using System.Data;
using System.IO;
using System.Xml.Serialization;

namespace Simple.Export
{
    public class SimpleExport
    {
        private string _JobFile = string.Empty;

        public ExportSettings Settings { get; set; } = new ExportSettings();

        /// <summary>The job or template file; setting an existing file loads its settings.</summary>
        public string JobFile
        {
            get { return _JobFile; }
            set
            {
                _JobFile = value;
                if (File.Exists(value))
                {
                    using (FileStream stream = File.OpenRead(value))
                    {
                        Settings = (ExportSettings)new XmlSerializer(typeof(ExportSettings)).Deserialize(stream);
                    }
                }
            }
        }

        /// <summary>Writes the settings to <paramref name="file"/> as a job made from <paramref name="templateType"/>.</summary>
        public void JobFileSave(string file, string templateType)
        {
            Settings.TemplateType = templateType;
            using (FileStream stream = File.Create(file))
            {
                new XmlSerializer(typeof(ExportSettings)).Serialize(stream, Settings);
            }
            _JobFile = file;
        }
    }

    /// <summary>The settings of one export job.</summary>
    public class ExportSettings
    {
        public string TemplateType { get; set; } = string.Empty;
        public string XsltFile { get; set; } = string.Empty;
        public string ImageFolder { get; set; } = string.Empty;
        public bool mDuplicatesOverwrite;
        public bool mSourceFilesMove;
        /// <summary>The export's variables, rows of Name and Value.</summary>
        public DataTable TableVariables { get; set; } = NewVariables();
        /// <summary>The index fields the export reads, '|'-separated, and their types in the same order.</summary>
        public string FieldNames { get; set; } = string.Empty;
        public string FieldTypes { get; set; } = string.Empty;

        private static DataTable NewVariables()
        {
            DataTable table = new DataTable("Variables");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Value", typeof(string));
            return table;
        }
    }
}
