/*
 * Holds the autofill matching settings, which XmlSerializer writes and reads, and raises
 * PropertyChanged so bound views can follow changes. The match source is kept in two forms.
 * MatchSourceXML is the serialized text: it carries a "~~~" prefix and is encrypted through
 * EncryptionUtility. MatchSource is the plain text. Each setter updates the other, and the
 * _encrypting flag keeps them from calling each other without end. When the plain source names an
 * Oracle or MySQL provider, the job's database settings are also changed through SettingsRoot so
 * SQL brackets are not used.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Simple.FileFunctions;

namespace Simple.Settings {
    public class Autofill : SettingsBase, INotifyPropertyChanged {
        private string _MatchSource = string.Empty;
        /// <summary>
        /// Encrypted counterpart of _MatchSource, stored with a "~~~" prefix; this is the only form
        /// of the source written to XML.
        /// </summary>
        private string _MatchSourceXML = string.Empty;
        private string _MatchTable = string.Empty;

        private string _DbKey1 = string.Empty;
        private string _DbKey2 = string.Empty;
        private string _DbKey3 = string.Empty;

        /// <summary>
        /// The three SI keys start at -1 until a setting supplies a value.
        /// </summary>
        private int _SiKey1 = -1;
        private int _SiKey2 = -1;
        private int _SiKey3 = -1;

        /// <summary>
        /// True while MatchSourceXML is writing MatchSource, so the MatchSource setter does not
        /// write back into MatchSourceXML during that call.
        /// </summary>
        private bool _encrypting;
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _MatchEnable;
        private bool _MatchAutoSelect;
        private bool _MatchOr;
        private bool _MatchPartial;
        private bool _CascadeMode;
        private double _MatchText;

        [XmlElement("MATCH_SOURCE")]
        public string MatchSourceXML {
            get {
                return _MatchSourceXML;
            }
            set {
                // Any exception from encryption or decryption is swallowed by the empty catch, so
                // fields set before the failure keep their new values and later ones keep their
                // old values.
                try {
                    _encrypting = true;
                    string data = value;
                    // A value without the "~~~" prefix is treated as plain text and encrypted
                    // here; a value with the prefix comes from XML and is stored as it is.
                    if ((!data.StartsWith("~~~"))) {
                        if (!(string.IsNullOrEmpty(value))) {
                            data = ("~~~" + EncryptionUtility.EncryptString(ref value));
                        }
                        else {
                            // An empty value clears both forms at once; the flag is reset first,
                            // so MatchSource's own setter also runs its change checks.
                            _encrypting = false;
                            _MatchSourceXML = string.Empty;
                            MatchSource = string.Empty;
                            return;
                        }
                    }

                    // The value is also decrypted again when MatchSource is still empty, so the
                    // plain text is filled in after deserialization even when the stored XML text
                    // is unchanged.
                    if (((_MatchSourceXML != data) || string.IsNullOrEmpty(MatchSource))) {
                        _MatchSourceXML = data;
                        if (_MatchSourceXML.StartsWith("~~~")) {
                            // A bare "~~~" with nothing after it decrypts to an empty source.
                            if ((_MatchSourceXML.Length > 3)) {
                                string d = _MatchSourceXML.Substring(3);
                                MatchSource = EncryptionUtility.DecryptString(ref d);
                            }
                            else {
                                MatchSource = "";
                            }
                        }
                    }
                } catch {
                } finally {
                    // Always clears the flag, even after a return or a swallowed exception, so
                    // later direct sets of MatchSource are encrypted again.
                    _encrypting = false;
                }
            }
        }

        [XmlIgnore()]
        public string MatchSource {
            get {
                return _MatchSource;
            }
            set {
                // Replaces one fixed substring with another before the value is compared, so the
                // stored source never contains the old text.
                value = value.Replace("ChatGPT", "Simple.AI.dll");
                if ((_MatchSource != value)) {
                    _MatchSource = value;
                    // A direct set, meaning one not coming from MatchSourceXML, goes through
                    // MatchSourceXML to produce the encrypted form. That setter then writes
                    // MatchSource again with _encrypting true.
                    if (!_encrypting) {
                        MatchSourceXML = value;
                    }
					
                    // The provider test ignores case because it uses ToLower, and it matches
                    // anywhere in the text. For example, "Provider=OraOLEDB.Oracle;..." turns
                    // brackets off. Nothing here turns them back on for other providers.
                    if (SettingsRoot != null && (_MatchSource.ToLower().Contains("oracle") || _MatchSource.ToLower().Contains("msdaora") || _MatchSource.ToLower().Contains("oraoledb") || _MatchSource.ToLower().Contains("mysql"))) {
                        SettingsRoot.ConfigFile.Job.Database.EnableSqlBrackets = false;
                    }

                    PropertyChanged.Notify(() => MatchSource);
                }
            }
        }

        [XmlElement("MATCH_TABLE")]
        public string MatchTable {
            get {
                return _MatchTable;
            }
            set {
                if ((_MatchTable != value)) {
                    _MatchTable = value;
                    PropertyChanged.Notify(() => MatchTable);
                }
            }
        }

        [XmlElement("DB_KEY_1")]
        public string DbKey1 {
            get {
                return _DbKey1;
            }
            set {
                if ((_DbKey1 != value)) {
                    _DbKey1 = value;
                    PropertyChanged.Notify(() => DbKey1);
                }
            }
        }

        [XmlElement("DB_KEY_2")]
        public string DbKey2 {
            get {
                return _DbKey2;
            }
            set {
                if ((_DbKey2 != value)) {
                    _DbKey2 = value;
                    PropertyChanged.Notify(() => DbKey2);
                }
            }
        }

        [XmlElement("DB_KEY_3")]
        public string DbKey3 {
            get {
                return _DbKey3;
            }
            set {
                if ((_DbKey3 != value)) {
                    _DbKey3 = value;
                    PropertyChanged.Notify(() => DbKey3);
                }
            }
        }

        [XmlElement("SI_KEY_1")]
        public int SiKey1 {
            get {
                return _SiKey1;
            }
            set {
                if ((_SiKey1 != value)) {
                    _SiKey1 = value;
                    PropertyChanged.Notify(() => SiKey1);
                }
            }
        }

        [XmlElement("SI_KEY_2")]
        public int SiKey2 {
            get {
                return _SiKey2;
            }
            set {
                if ((_SiKey2 != value)) {
                    _SiKey2 = value;
                    PropertyChanged.Notify(() => SiKey2);
                }
            }
        }

        [XmlElement("SI_KEY_3")]
        public int SiKey3 {
            get {
                return _SiKey3;
            }
            set {
                if ((_SiKey3 != value)) {
                    _SiKey3 = value;
                    PropertyChanged.Notify(() => SiKey3);
                }
            }
        }

        [XmlElement("MATCH_ENABLE")]
        public bool MatchEnable {
            get {
                return _MatchEnable;
            }

            set {
                if ((_MatchEnable != value)) {
                    _MatchEnable = value;
                    PropertyChanged.Notify(() => MatchEnable);
                }
            }
        }

        [XmlElement("MATCH_AUTO_SELECT")]
        public bool MatchAutoSelect {
            get {
                return _MatchAutoSelect;
            }

            set {
                if ((_MatchAutoSelect != value)) {
                    _MatchAutoSelect = value;
                    PropertyChanged.Notify(() => MatchAutoSelect);
                }
            }
        }

        [XmlElement("MATCH_OR")]
        public bool MatchOr {
            get {
                return _MatchOr;
            }

            set {
                if ((_MatchOr != value)) {
                    _MatchOr = value;
                    PropertyChanged.Notify(() => MatchOr);
                }
            }
        }

        [XmlElement("MATCH_PARTIAL")]
        public bool MatchPartial {
            get {
                return _MatchPartial;
            }

            set {
                // No equality check is made, so every assignment raises a notification, even one
                // with the current value.
                _MatchPartial = value;
                PropertyChanged.Notify(() => MatchPartial);
            }
        }

        [XmlElement("MATCH_CASCADE")]
        public bool CascadeMode {
            get {
                return _CascadeMode;
            }
            set {
                if ((_CascadeMode != value)) {
                    _CascadeMode = value;
                    PropertyChanged.Notify(() => CascadeMode);
                }
            }
        }

        public Autofill Clone() {
            // Shallow copy made with MemberwiseClone. All fields are copied, including the
            // PropertyChanged delegate field, so the clone starts with the same subscribers.
            return (Autofill)this.MemberwiseClone();
        }

        [XmlElement("MATCH_TEXT")]
        public double MatchText {
            get {
                return _MatchText;
            }

            set {
                // Like MatchPartial, this setter notifies on every assignment.
                _MatchText = value;
                PropertyChanged.Notify(() => MatchText);
            }
        }
    }
}
