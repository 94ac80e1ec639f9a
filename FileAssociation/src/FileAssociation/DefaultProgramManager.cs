/*
 * Registers a program as a selectable default handler by writing Capabilities, DefaultIcon and
 * shell\open\command keys under SOFTWARE\<KeyName> and listing the Capabilities path under
 * SOFTWARE\RegisteredApplications, in both HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER. The public
 * AddToDefaultList chooses a hive order from the name that OsInfo.getOSInfo returns and then hands
 * each hive to the private overload. RemoveFromDefaultList deletes the same trees in each hive.
 * The extension methods write, blank or compare values under Capabilities\FileAssociations, a key
 * that exists only after AddToDefaultList has run. Exceptions in the extension methods are
 * appended to StartApp.ErrLogFile, and the method then returns false.
 */
using System;
using Microsoft.Win32;

using System.IO;
using System.Reflection;

namespace FileAssociation
{
    public  class DefaultProgramManager
    {
        #region Properties

        /// <summary>
        /// Opens a fresh HKEY_CURRENT_USER handle on every read, so each caller gets its own
        /// handle.
        /// </summary>
        public RegistryKey userKey
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            }
        }

        /// <summary>
        /// On a 64-bit OS this forces the 64-bit view, so a 32-bit process writes to the SOFTWARE
        /// tree that 64-bit programs read instead of being redirected to WOW6432Node.
        /// </summary>
        public RegistryKey localKey
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            }
        }

        #endregion

        #region Associate
        /// <summary>
        /// Returns true only when the OS name contains "Windows 7", "Windows 8" or "Windows 10";
        /// "Windows 8.1" also matches "Windows 8". Any other name, including an empty one, writes
        /// nothing and returns false. Both branches write both hives and differ only in order.
        /// </summary>
        public bool AddToDefaultList(string UniqueProgId, string ProgramName, string KeyName, string ExecutablePath, string ProgramIcon, string ProgDescription)
        {
            // The name looks like "Windows 7 Service Pack 1", or is empty for versions that
            // getOSInfo does not recognise.
            string osName = OsInfo.getOSInfo();

            if (osName.Contains("Windows 7"))
            {
                AddToDefaultList(UniqueProgId, ProgramName, KeyName, ExecutablePath, ProgramIcon, ProgDescription, localKey);
                AddToDefaultList(UniqueProgId, ProgramName, KeyName, ExecutablePath, ProgramIcon, ProgDescription, userKey);
                return true;
            }
            else
                if (osName.Contains("Windows 8") || osName.Contains("Windows 10"))
                {
                    AddToDefaultList(UniqueProgId, ProgramName, KeyName, ExecutablePath, ProgramIcon, ProgDescription, userKey);
                    AddToDefaultList(UniqueProgId, ProgramName, KeyName, ExecutablePath, ProgramIcon, ProgDescription, localKey);
                    return true;
                }

            return false;
        }

       

        /// <summary>
        /// The localKey parameter hides the property of the same name and is whichever hive the
        /// caller passes. Each subkey is opened writable and created if it is absent.
        /// </summary>
        private static void AddToDefaultList(string UniqueProgId, string ProgramName, string KeyName, string ExecutablePath, string ProgramIcon, string ProgDescription, RegistryKey localKey)
        {
            RegistryKey keyCap = null;
            RegistryKey keyIcon = null;
            RegistryKey keyCmd = null;
            RegistryKey keyFileEx = null;

            // For example, an ExecutablePath of C:\App\app.exe gives "C:\App\app.exe" "%1". The
            // quotes keep paths containing spaces as single arguments, and the shell replaces %1
            // with the path of the opened file.
            string keyval = "\"" + ExecutablePath + "\"" + " " + "\"%1\"";

            keyCap = localKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\Capabilities", true);
            if (keyCap == null) keyCap = localKey.CreateSubKey("SOFTWARE\\" + KeyName + "\\Capabilities");
            if (keyCap != null)
            {
                keyCap.SetValue("ApplicationDescription", ProgDescription);
                keyCap.SetValue("ApplicationName", ProgramName);
                keyCap.SetValue("ApplicationIcon", ProgramIcon);
                // FileAssociations is created empty here because AddExtToDefaultList only opens
                // that key and never creates it.
                keyFileEx = keyCap.OpenSubKey("FileAssociations", true);
                if (keyFileEx == null) keyFileEx = keyCap.CreateSubKey("FileAssociations");
            }

            keyIcon = localKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\DefaultIcon", true);
            if (keyIcon == null) keyIcon = localKey.CreateSubKey("SOFTWARE\\" + KeyName + "\\DefaultIcon");
            if (keyIcon != null)
            {
                // The empty name sets the key's default (unnamed) value.
                keyIcon.SetValue("", ProgramIcon);
            }

            keyCmd = localKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\shell\\open\\command", true);
            if (keyCmd == null) keyCmd = localKey.CreateSubKey("SOFTWARE\\" + KeyName + "\\shell\\open\\command");
            if (keyCmd != null)
            {
                keyCmd.SetValue("", keyval);
            }


            // RegisteredApplications is not created if it is absent. In that case the
            // application's keys are still written to that hive, but it is not listed there.
            RegistryKey keyReg = localKey.OpenSubKey("SOFTWARE\\RegisteredApplications", true);

            if (keyReg != null)
            {
                // The value is named after UniqueProgId, and its data is the Capabilities path
                // relative to the hive root.
                keyReg.SetValue(UniqueProgId, "SOFTWARE\\" + KeyName + "\\Capabilities");
            }

            if (keyCap != null) keyCap.Close();
            if (keyIcon != null) keyIcon.Close();
            if (keyCmd != null) keyCmd.Close();
            if (keyFileEx != null) keyFileEx.Close();
            if (keyReg != null) keyReg.Close();
        }

        /// <summary>
        /// Removes the entries from HKLM first and then from HKCU, and always returns true.
        /// Registry exceptions are not caught here and reach the caller.
        /// </summary>
        public bool RemoveFromDefaultList(string UniqueProgId, string KeyName)
        {
            RemoveFromDefaultList(UniqueProgId, KeyName, localKey);
            RemoveFromDefaultList(UniqueProgId, KeyName, userKey);

            return true;
        }

        public bool RemoveFromDefaultList(string UniqueProgId, string KeyName, RegistryKey _MainKey)
        {
            RegistryKey keyCap = null;
            RegistryKey keyIcon = null;
            RegistryKey keyCmd = null;

            // The key is opened only to test whether it exists before the whole tree is deleted.
            keyCap = _MainKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\Capabilities", true);
            if (keyCap != null)
            {
                _MainKey.DeleteSubKeyTree("SOFTWARE\\" + KeyName + "\\Capabilities");
            }

            keyIcon = _MainKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\DefaultIcon", true);
            if (keyIcon != null)
            {
                _MainKey.DeleteSubKeyTree("SOFTWARE\\" + KeyName + "\\DefaultIcon");
            }

            // Deleting the whole shell tree removes open\command together with any other verbs
            // stored under it. The SOFTWARE\<KeyName> key itself is left in place.
            keyCmd = _MainKey.OpenSubKey("SOFTWARE\\" + KeyName + "\\shell");
            if (keyCmd != null)
            {
                _MainKey.DeleteSubKeyTree("SOFTWARE\\" + KeyName + "\\shell");
            }

            RegistryKey keyReg = _MainKey.OpenSubKey("SOFTWARE\\RegisteredApplications", true);

            if (keyReg != null)
            {                
                // A hive that does not list the application is passed over.
                keyReg.DeleteValue(UniqueProgId, false);
            }

            if (keyCap != null) keyCap.Close();
            if (keyIcon != null) keyIcon.Close();
            if (keyCmd != null) keyCmd.Close();
            if (keyReg != null) keyReg.Close();
            return true;
        }

        /// <summary>
        /// Maps an extension such as ".txt" to UniqueProgId in each hive where FileAssociations
        /// exists. Returns true even when neither hive has that key, and false for a null or empty
        /// Ext or after an exception.
        /// </summary>
        public bool AddExtToDefaultList(string UniqueProgId, string KeyName, string Ext)
        {            
            RegistryKey keyfile = null;

            try
            {
                if (!string.IsNullOrEmpty(Ext))
                {

                    string key = "SOFTWARE\\" + KeyName + "\\Capabilities\\FileAssociations";

                    keyfile = localKey.OpenSubKey(key, true);
                    if (keyfile != null)
                    {
                        keyfile.SetValue(Ext, UniqueProgId);
                        keyfile.Close();
                    }

                    keyfile = userKey.OpenSubKey(key, true);
                    if (keyfile != null)
                    {
                        keyfile.SetValue(Ext, UniqueProgId);
                        keyfile.Close();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                // Each log entry holds the method name followed by the full exception text.
                string text = "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + e.ToString() + Environment.NewLine;
                File.AppendAllText(StartApp.ErrLogFile, text);
            }

            return false;
        }

        /// <summary>
        /// Leaves the extension's value in place but sets it to an empty string.
        /// </summary>
        public bool RemoveExtFromDefaultList(string UniqueProgId, string KeyName, string Ext)
        {
           RegistryKey keyfile = null;

            try
            {
                if (!string.IsNullOrEmpty(Ext))
                {

                    string key = "SOFTWARE\\" + KeyName + "\\Capabilities\\FileAssociations";

                    keyfile = localKey.OpenSubKey(key, true);
                    if (keyfile != null)
                    {
                        keyfile.SetValue(Ext, "");
                        keyfile.Close();
                    }

                    keyfile = userKey.OpenSubKey(key, true);
                    if (keyfile != null)
                    {
                        keyfile.SetValue(Ext, "");
                        keyfile.Close();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                string text = "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + e.ToString() + Environment.NewLine;
                File.AppendAllText(StartApp.ErrLogFile, text);
            }

            return false;
        }

        /// <summary>
        /// Reads only HKLM. Returns true only when the stored value equals UniqueProgId exactly,
        /// using case-sensitive string equality.
        /// </summary>
        public bool CheckExtFromDefaultList(string UniqueProgId, string KeyName, string Ext)
        {
            RegistryKey keyfile = null;

            try
            {
                if (!string.IsNullOrEmpty(Ext))
                {

                    string key = "SOFTWARE\\" + KeyName + "\\Capabilities\\FileAssociations";

                    keyfile = localKey.OpenSubKey(key);
                    if (keyfile != null)
                    {
                        if (keyfile.GetValue(Ext).ToString() == UniqueProgId)
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                string text = "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + e.ToString() + Environment.NewLine;
                File.AppendAllText(StartApp.ErrLogFile, text);
            }
            finally
            {
                // The finally block closes the key even when the method returns true from inside
                // the try.
                if (keyfile != null) keyfile.Close();
            }

            return false;
        }
        #endregion


    }
}
