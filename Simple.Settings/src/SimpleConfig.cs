/*
 * Models an XML configuration document: SimpleConfig is the SIMPLE_CONFIG root and holds one
 * JalnoNixJob, and the job holds section objects such as Scan, Batch, Index and Log, each written
 * as its own child element by XmlSerializer. A UserSettings reference is never read from or
 * written to XML. It is pushed down from the root to the job, and from the job to every section
 * that already exists. Sections created later copy it when first read through their getter.
 * Setters raise PropertyChanged through Notify calls given a lambda naming the property.
 * SettingsRoot has to be assigned on the root after loading so that sections built by the
 * serializer receive the reference.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Simple.FileFunctions;

namespace Simple.Settings
{
   #region Root Class
   [XmlRoot("SIMPLE_CONFIG")]
   public class SimpleConfig : INotifyPropertyChanged
   {
      #region PropertyChanged
      public event PropertyChangedEventHandler PropertyChanged;
      #endregion

      /// <summary>The job's CONFIG_TYPE numbers, as UserSettings.WizType writes them.</summary>
      public enum ConfigTypes { Scanner = 0, Folder = 1, Multi = 2, Email = 3 }

      /// <summary>
      /// Stays null until a caller assigns it, because UserSettings is marked XmlIgnore and never
      /// comes from the XML.
      /// </summary>
      private UserSettings _SettingsRoot = null;
      [XmlIgnore] public UserSettings SettingsRoot
      {
         get { return _SettingsRoot; }
         set
         {
            // A null value is ignored, so once a UserSettings has been set it can be replaced but
            // not cleared.
            if (value != null)
            {
               //This root class might not have any sub objects, we could be setting up a new
               //job.  By setting the job here we are initializing all its sub objects.

               _SettingsRoot = value;
               // If no job exists yet, there is nothing to pass the reference to; the Job getter
               // copies it when it later builds the job.
               if (_Job != null)
                  _Job.SettingsRoot = _SettingsRoot;
            }
         }
      }

      private JalnoNixJob _Job = null;
      [XmlElement("JALNONIX_JOB")]
      public JalnoNixJob Job
      {
         // Creating the job on first read means serializing a fresh SimpleConfig still writes a
         // JALNONIX_JOB element, and callers never see null.
         get
         {
            if (_Job == null)
            {
               _Job = new JalnoNixJob();
               _Job.SettingsRoot = SettingsRoot;
            }
            return _Job;
         }
         set
         {
            // Reference comparison: assigning the same instance again skips the SettingsRoot
            // hand-off and the change notification.
            if (value != _Job)
            {
               _Job = value;
               // A job assigned here, for example one built by the serializer, gets the root's
               // current SettingsRoot. While loading, that is still null.
               _Job.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Job);
            }
         }
      }
   }
   #endregion

   #region JalnoNix Job
   public class JalnoNixJob : INotifyPropertyChanged
   {
      #region Constructor
      public JalnoNixJob() { }
      /// <summary>
      /// Shallow copy: the clone shares every section object and the PropertyChanged handler list
      /// with the original, so editing clone.Scan also changes the original's Scan.
      /// </summary>
      public JalnoNixJob Clone() { return (JalnoNixJob)MemberwiseClone(); }
      #endregion Constructor

      #region PropertyChanged
      public event PropertyChangedEventHandler PropertyChanged;
      #endregion

      //This value is null in the XML and is set when the Job.SettingsRoot property is set.
      private UserSettings _SettingsRoot = null;
      [XmlIgnore] public UserSettings SettingsRoot
      {
         get { return _SettingsRoot; }
         set
         {
            // Same rule as the root: null is ignored, and only non-null values spread downward.
            if (value != null)
            {
               _SettingsRoot = value;
               // Sections that have not been created are skipped here. Their getters copy
               // SettingsRoot when they are first read.
               if (_Advanced != null) _Advanced.SettingsRoot = _SettingsRoot;
               if (_Autofill != null) _Autofill.SettingsRoot = _SettingsRoot;
               if (_Barcode != null) _Barcode.SettingsRoot = _SettingsRoot;
               if (_Batch != null) _Batch.SettingsRoot = _SettingsRoot;
               if (_Database != null) _Database.SettingsRoot = _SettingsRoot;
               if (_Imprint != null) _Imprint.SettingsRoot = _SettingsRoot;
               if (_Index != null)
               {
                  _Index.SettingsRoot = _SettingsRoot;
                  // Index fields keep their own reference, so each entry in FieldList is updated
                  // as well as the Index object itself.
                  foreach (IndexField field in _Index.FieldList)
                     field.SettingsRoot = _SettingsRoot;
               }
               if (_Isis != null) _Isis.SettingsRoot = _SettingsRoot;
               if (_Log != null) _Log.SettingsRoot = _SettingsRoot;
               if (_Ocr != null) _Ocr.SettingsRoot = _SettingsRoot;
               if (_Scan != null) _Scan.SettingsRoot = _SettingsRoot;
               if (_Search != null) _Search.SettingsRoot = _SettingsRoot;
            }
         }
      }

      /// <summary>
      /// "Default" remains the name whenever the XML has no NAME element.
      /// </summary>
      private string _Name = "Default";
      [XmlElement("NAME")]
      public string Name
      {
         get { return _Name; }
         set
         {
            if (value != _Name)
            {
               _Name = value;
               PropertyChanged.Notify(() => Name);
            }
         }
      }

      /// <summary>
      /// -1 means no type has been chosen. The numbers written to XML follow ConfigTypes (0
      /// Scanner, 1 Folder, 2 Multi, 3 Email).
      /// </summary>
      private int _ConfigType = -1;
      [XmlElement("CONFIG_TYPE")]
      public int ConfigType
      {
         get { return _ConfigType; }
         set
         {
            if (value != _ConfigType)
            {
               _ConfigType = value;
               // Scanner (0) and Multi (2) switch ScanInput on. This goes through
               // SettingsRoot.ConfigFile.Job, not through this object's Batch property. Switching
               // to 1 or 3 afterwards leaves ScanInput as it was, and nothing happens while
               // SettingsRoot is still null, as during loading.
               if(_ConfigType == 0 || _ConfigType == 2)
                  if (_SettingsRoot != null)
                     _SettingsRoot.ConfigFile.Job.Batch.ScanInput = true;
               PropertyChanged.Notify(() => ConfigType);
            }
         }
      }

      private Scan _Scan = null;
      [XmlElement("SCAN")]
      public Scan Scan
      {
         // Every section property follows this pattern: create on first read, hand over
         // SettingsRoot, and notify only when a different instance is assigned.
         get
         {
            if (_Scan == null)
            {
               // A section created here before SettingsRoot is set keeps a null reference until
               // the job's SettingsRoot setter runs.
               _Scan = new Scan();
               _Scan.SettingsRoot = SettingsRoot;
            }
            return _Scan;
         }
         set
         {
            if (value != _Scan)
            {
               _Scan = value;
               _Scan.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Scan);
            }
         }
      }

      private Search _Search = null;
      [XmlElement("SEARCH")]
      public Search Search
      {
         get
         {
            if (_Search == null)
            {
               _Search = new Search();
               _Search.SettingsRoot = SettingsRoot;
            }
            return _Search;
         }
         set
         {
            if (value != _Search)
            {
               _Search = value;
               _Search.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Search);
            }
         }
      }

      private Batch _Batch = null;
      [XmlElement("BATCH")]
      public Batch Batch
      {
         get
         {
            if (_Batch == null)
            {
               // Batch is also the section whose ScanInput the ConfigType setter changes, through
               // the settings root.
               _Batch = new Batch();
               _Batch.SettingsRoot = SettingsRoot;
            }
            return _Batch;
         }
         set
         {
            if (value != _Batch)
            {
               _Batch = value;
               _Batch.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Batch);
            }
         }
      }

      private Index _Index = null;
      [XmlElement("INDEX")]
      public Index Index
      {
         get
         {
            if (_Index == null)
            {
               // A new Index starts with whatever FieldList its constructor gives it; fields added
               // later need SettingsRoot set again on the job to receive the reference.
               _Index = new Index();
               _Index.SettingsRoot = SettingsRoot;
            }
            return _Index;
         }
         set
         {
            if (value != _Index)
            {
               _Index = value;
               _Index.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Index);
            }
         }
      }

      private Autofill _Autofill = null;
      [XmlElement("AUTOFILL")]
      public Autofill Autofill
      {
         get
         {
            if (_Autofill == null)
            {
               _Autofill = new Autofill();
               _Autofill.SettingsRoot = SettingsRoot;
            }
            return _Autofill;
         }
         set
         {
            if (value != _Autofill)
            {
               _Autofill = value;
               _Autofill.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Autofill);
            }
         }
      }

      private Barcode _Barcode = null;
      [XmlElement("BARCODE")]
      public Barcode Barcode
      {
         get
         {
            if (_Barcode == null)
            {
               _Barcode = new Barcode();
               _Barcode.SettingsRoot = SettingsRoot;
            }
            return _Barcode;
         }
         set
         {
            if (value != _Barcode)
            {
               _Barcode = value;
               _Barcode.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Barcode);
            }
         }
      }

      private Ocr _Ocr = null;
      [XmlElement("OCR")]
      public Ocr Ocr
      {
         get
         {
            if (_Ocr == null)
            {
               _Ocr = new Ocr();
               _Ocr.SettingsRoot = SettingsRoot;
            }
            return _Ocr;
         }
         set
         {
            if (value != _Ocr)
            {
               _Ocr = value;
               _Ocr.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Ocr);
            }
         }
      }

      private Imprint _Imprint = null;
      [XmlElement("IMPRINT")]
      public Imprint Imprint
      {
         get
         {
            if (_Imprint == null)
            {
               _Imprint = new Imprint();
               _Imprint.SettingsRoot = SettingsRoot;
            }
            return _Imprint;
         }
         set
         {
            if(value != _Imprint)
            {
               _Imprint = value;
               _Imprint.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Imprint);
            }
         }
      }

      /// <summary>
      /// Unlike the sections above, Log is created along with the job, so the getter's null branch
      /// does not run for it. This instance only gets SettingsRoot when the job's SettingsRoot
      /// setter runs afterwards.
      /// </summary>
      private Log _Log = new Log();
      [XmlElement("LOG")]
      public Log Log
      {
         get
         {
            if(_Log == null)
            {
               _Log = new Log();
               _Log.SettingsRoot = SettingsRoot;
            }
            return _Log;
         }
         set
         {
            if (value != _Log)
            {
               _Log = value;
               _Log.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Log);
            }
         }
      }

      /// <summary>
      /// Created along with the job like Log, so its SettingsRoot depends on the job's setter
      /// running after construction.
      /// </summary>
      private Database _Database = new Database();
      [XmlElement("DATABASE")]
      public Database Database
      {
         get
         {
            if (_Database == null)
            {
               _Database = new Database();
               _Database.SettingsRoot = SettingsRoot;
            }
            return _Database;
         }
         set
         {
            if (value != _Database)
            {
               _Database = value;
               _Database.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Database);
            }
         }
      }

      /// <summary>
      /// Created along with the job; the setter below is the other way it receives SettingsRoot.
      /// </summary>
      private Advanced _Advanced = new Advanced();
      [XmlElement("ADVANCED")]
      public Advanced Advanced
      {
         get
         {
            if (_Advanced == null)
            {
               _Advanced = new Advanced();
               _Advanced.SettingsRoot = SettingsRoot;
            }
            return _Advanced;
         }
         set
         {
            if (value != _Advanced)
            {
               _Advanced = value;
               _Advanced.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Advanced);
            }
         }
      }

      /// <summary>
      /// Created along with the job; the SettingsRoot push in the job's setter reaches it because
      /// the field is non-null.
      /// </summary>
      private Isis _Isis = new Isis();
      [XmlElement("ISIS")]
      public Isis Isis
      {
         get
         {
            if (_Isis == null)
            {
               _Isis = new Isis();
               _Isis.SettingsRoot = SettingsRoot;
            }
            return _Isis;
         }
         set
         {
            if (value != _Isis)
            {
               _Isis = value;
               _Isis.SettingsRoot = SettingsRoot;
               PropertyChanged.Notify(() => Isis);
            }
         }
      }

      /// <summary>
      /// Created with the job but never written to XML and never given SettingsRoot by any code in
      /// this class.
      /// </summary>
      private Globals _GlobalSettings = new Globals();
      [XmlIgnore] public Globals GlobalSettings
      {
         get { return _GlobalSettings; }
         // Unlike the other setters, this one has no equality check, so every assignment raises
         // PropertyChanged, even one that sets the same instance.
         set
         {
            _GlobalSettings = value;
            PropertyChanged.Notify(() => GlobalSettings);
         }
      }
   }
   #endregion
}
