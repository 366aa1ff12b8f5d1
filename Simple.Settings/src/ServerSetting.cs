/*
 * A plain string key-value pair with settable, unvalidated properties.
 */
namespace Simple.Settings
{
    public class ServerSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
