/*
 * Groups files under a name and a file type, which is Content unless given, along with its own
 * settings, action table and file list. Both constructors leave every collection non-null; the
 * named one does so by chaining to the parameterless one first.
 */
using System.Collections.Generic;


namespace PelsaNix
{
    public class BRIVETORFileset
    {

        public string Name;

        public BRIVETORFileType SetType;

        public PropertySet Settings;

        public SerializableTable Actions;

        public List<BRIVETORFileInfo> Filelist;


        public BRIVETORFileset()
        {
            SetType = BRIVETORFileType.Content;
            Settings = new PropertySet();
            Actions = new SerializableTable();
            Filelist = new List<BRIVETORFileInfo>();
        }

        public BRIVETORFileset(string name, BRIVETORFileType type = BRIVETORFileType.Content) : this()
        {
            Name = name;
            SetType = type;
        }
    }
}
