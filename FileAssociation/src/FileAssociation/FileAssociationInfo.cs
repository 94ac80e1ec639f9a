/*
 * Reads and writes the registry entries that tie one file extension to a ProgID: the default value
 * of the extension's key under HKEY_CLASSES_ROOT, and a UserChoice key in each of two paths under
 * HKEY_CURRENT_USER. The getters open keys read-only and return null when the key is missing or
 * the value is not a string. Create makes any missing key before writing it, and the longer
 * overload then adds PerceivedType, Content Type and OpenWithList subkeys. Delete removes all
 * three trees and treats missing keys as no error.
 */
using Microsoft.Win32;

namespace FileAssociation
{
    /// <summary>
    /// Kinds of file that Windows groups extensions by; written in lower case as PerceivedType.
    /// </summary>
    public enum PerceivedTypes
    {
        /// <summary>
        /// PerceivedType is written as ToString().ToLower(), so this member is stored as
        /// "compressed".
        /// </summary>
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
                // The empty value name selects the key's default value.
                return GetValue(Registry.ClassesRoot, extension, "");
            }
            set
            {
                // Unlike Create, the setter opens the key for writing only if it already exists
                // and throws RegistryException if it does not.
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
                return GetValue(Registry.CurrentUser, WindowsUserChoice, "Progid");
            }
        }

        public string ProgIDRoaming
        {
            get
            {
                return GetValue(Registry.CurrentUser, RoamingUserChoice, "ProgId");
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
            SetValue(Registry.ClassesRoot, extension, "", progId);
            SetValue(Registry.CurrentUser, WindowsUserChoice, "Progid", progId);
            SetValue(Registry.CurrentUser, RoamingUserChoice, "ProgId", progId);
        }

        /// <summary>
        /// First writes the ProgID in all three places, then opens the extension key again to add
        /// the extra values. openWithList must not be null, because foreach over it would throw.
        /// </summary>
        public void Create(string progId, PerceivedTypes perceivedType, string contentType, string[] openWithList)
        {
            Create(progId);

            using (RegistryKey key = CreateKey(Registry.ClassesRoot, extension))
            {
                key.SetValue("PerceivedType", perceivedType.ToString().ToLower());
                // A null or empty content type leaves any existing Content Type value untouched.
                if (!string.IsNullOrEmpty(contentType))
                    key.SetValue("Content Type", contentType);
                // Each program becomes an empty subkey of OpenWithList; its key is closed at once
                // because only its name matters.
                foreach (string program in openWithList)
                    CreateKey(key, @"OpenWithList\" + program).Close();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it otherwise. The caller owns the
        /// returned key and must close or dispose it; a null result is turned into
        /// RegistryException.
        /// </summary>
        internal static RegistryKey CreateKey(RegistryKey parent, string name)
        {
            RegistryKey key = parent.CreateSubKey(name);
            if (key == null)
                throw new RegistryException("Could not create the key " + name);
            return key;
        }

        private static string GetValue(RegistryKey root, string name, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(name))
            {
                // The as cast makes a missing value and a value of another registry type both come
                // back as null.
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }

        private static void SetValue(RegistryKey root, string name, string valueName, string value)
        {
            using (RegistryKey key = CreateKey(root, name))
            {
                key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Removes the extension's key and both UserChoice keys.
        /// </summary>
        public void Delete()
        {
            // The false argument means a tree that is already gone raises no error, so Delete can
            // run on an extension that was never created.
            Registry.ClassesRoot.DeleteSubKeyTree(extension, false);
            Registry.CurrentUser.DeleteSubKeyTree(WindowsUserChoice, false);
            Registry.CurrentUser.DeleteSubKeyTree(RoamingUserChoice, false);
        }
    }
}
