using Microsoft.Win32;

namespace FileAssociation
{
    /// <summary>
    /// Kinds of file that Windows groups extensions by; written in lower case as PerceivedType.
    /// </summary>
    public enum PerceivedTypes
    {
        Compressed
    }

    /// <summary>
    /// One file extension's key under HKEY_CLASSES_ROOT and the current user's two UserChoice keys
    /// that tell which ProgID opens it.
    /// </summary>
    public class FileAssociationInfo
    {
        private string extension;

        public FileAssociationInfo(string extension)
        {
            this.extension = extension;
        }

        public bool Exists
        {
            get
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// The default value of the extension's key.
        /// </summary>
        public string ProgID
        {
            get
            {
                return Registry.GetValue(Registry.ClassesRoot.Name + "\\" + extension, "", null) as string;
            }
            set
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension, true))
                {
                    if (key == null)
                        throw new RegistryException("Could not open the key of " + extension);
                    key.SetValue("", value);
                }
            }
        }

        public string ProgIDWindows
        {
            get
            {
                return Registry.GetValue(Registry.CurrentUser.Name + "\\" + WindowsUserChoice, "Progid", null) as string;
            }
        }

        public string ProgIDRoaming
        {
            get
            {
                return Registry.GetValue(Registry.CurrentUser.Name + "\\" + RoamingUserChoice, "ProgId", null) as string;
            }
        }

        private string WindowsUserChoice
        {
            get { return @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice"; }
        }

        private string RoamingUserChoice
        {
            get { return @"Software\Microsoft\Windows\Roaming\OpenWith\FileExts\" + extension + @"\UserChoice"; }
        }

        /// <summary>
        /// Points the extension at progId in its own key and in both UserChoice keys.
        /// </summary>
        public void Create(string progId)
        {
            CreateKey(Registry.ClassesRoot, extension).SetValue("", progId);
            CreateKey(Registry.CurrentUser, WindowsUserChoice).SetValue("Progid", progId);
            CreateKey(Registry.CurrentUser, RoamingUserChoice).SetValue("ProgId", progId);
        }

        public void Create(string progId, PerceivedTypes perceivedType, string contentType, string[] openWithList)
        {
            Create(progId);

            RegistryKey key = CreateKey(Registry.ClassesRoot, extension);
            key.SetValue("PerceivedType", perceivedType.ToString().ToLower());
            if (!string.IsNullOrEmpty(contentType))
                key.SetValue("Content Type", contentType);
            foreach (string program in openWithList)
                CreateKey(key, @"OpenWithList\" + program);
        }

        private static RegistryKey CreateKey(RegistryKey parent, string name)
        {
            RegistryKey key = parent.CreateSubKey(name);
            if (key == null)
                throw new RegistryException("Could not create the key " + name);
            return key;
        }

        /// <summary>
        /// Removes the extension's key and both UserChoice keys.
        /// </summary>
        public void Delete()
        {
            Registry.ClassesRoot.DeleteSubKeyTree(extension, false);
            Registry.CurrentUser.DeleteSubKeyTree(WindowsUserChoice, false);
            Registry.CurrentUser.DeleteSubKeyTree(RoamingUserChoice, false);
        }
    }
}
