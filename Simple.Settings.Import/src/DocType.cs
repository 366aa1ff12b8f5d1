/*
 * Holds one document type offered by the plug-in: a name plus either a number or a string ID. The
 * connection window shows TypeName, and the type's position in the DocTypes list, not TypeNumber,
 * is what is sent as SelectedType.
 */
namespace Simple.Settings.Import
{
    public class DocType
    {
        string _TypeName = string.Empty;
        int _TypeNumber = 0;
        string _TypeID = string.Empty;


        public string TypeName { get { return _TypeName; } set { _TypeName = value; } }

        public int TypeNumber { get { return _TypeNumber; } set { _TypeNumber = value; } }

        public string TypeID { get { return _TypeID; } set { _TypeID = value; } }

        public DocType()
        {
        }

        public DocType(string Name)
        {
            TypeName = Name;
        }

        public DocType(string Name, int TypeNum)
        {
            TypeName = Name;
            TypeNumber = TypeNum;
        }

        public DocType(string Name, string ID)
        {
            TypeName = Name;
            TypeID = ID;
        }
    }
}
