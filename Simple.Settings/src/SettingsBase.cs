/*
 * Gives each settings section a SettingsRoot link to its UserSettings, excluded from XML;
 * assigning null leaves the existing link in place.
 */
using Simple.ControlLibrary;
using System.Linq.Expressions;
using System.Xml.Serialization;
namespace Simple.Settings;

public class SettingsBase
{
    private UserSettings _SettingsRoot;

    [XmlIgnore]
    public UserSettings SettingsRoot
    {
        get
        {
            return this._SettingsRoot;
        }

        set
        {
            if (value != null)
            {
                this._SettingsRoot = value;
            }
        }
    }
}
