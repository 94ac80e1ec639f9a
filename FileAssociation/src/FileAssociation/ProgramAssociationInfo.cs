using Microsoft.Win32;

namespace FileAssociation
{
    /// <summary>
    /// A verb of a ProgID, such as "open", with the command line it runs.
    /// </summary>
    public class ProgramVerb
    {
        public string Name { get; private set; }
        public string Command { get; private set; }

        public ProgramVerb(string name, string command)
        {
            Name = name;
            Command = command;
        }
    }

    /// <summary>
    /// A ProgID's key under HKEY_CLASSES_ROOT.
    /// </summary>
    public class ProgramAssociationInfo
    {
        private string progId;

        public ProgramAssociationInfo(string progId)
        {
            this.progId = progId;
        }

        public bool Exists
        {
            get
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    return key != null;
                }
            }
        }

        public void Create()
        {
            FileAssociationInfo.CreateKey(Registry.ClassesRoot, progId).Close();
        }

        /// <summary>
        /// Writes shell\&lt;verb&gt;\command under the ProgID with the verb's command line.
        /// </summary>
        public void AddVerb(ProgramVerb verb)
        {
            using (RegistryKey key = FileAssociationInfo.CreateKey(Registry.ClassesRoot, progId + @"\shell\" + verb.Name + @"\command"))
            {
                key.SetValue("", verb.Command);
            }
        }
    }
}
