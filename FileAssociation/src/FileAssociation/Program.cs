/*
 * Registers and unregisters a program as the handler for a set of archive file extensions in the
 * Windows registry, driven by command-line arguments when the process runs as administrator. Main
 * takes the operation from the first argument. An apply run creates the ProgID keys through
 * AssociationManager, adds the program to the default-program list and then points each listed
 * extension at the ProgID. A remove run undoes the extension links first, then the ProgID keys and
 * the default-list entry. Extension lists travel as semicolon-separated strings, and failures in
 * the static helpers are appended to an error log under the local application data folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;



namespace FileAssociation
{
    /// <summary>
    /// Holds the command-line entry point, the per-run settings parsed from arguments, and the
    /// static helpers that apply, remove and check extension associations.
    /// </summary>
    public static class StartApp
    {
        /// <summary>
        /// Per-user error log that every catch block in this class appends to; Main creates its
        /// folder before any helper can write to it.
        /// </summary>
        public static string ErrLogFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BulkZip\\errorlog.txt";
        /// <summary>
        /// Shares the folder of ErrLogFile, so creating that folder in Main also covers this file.
        /// </summary>
        public static string LogFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BulkZip\\log.txt";
        /// <summary>
        /// The trailing semicolon means Split(';') yields an empty last element, which the loops
        /// below skip through their IsNullOrEmpty checks.
        /// </summary>
        public static string SupportedExt = @".bulk;.bulk-001;.zip;.rar;.iso;.7z;.ace;.tar;.cab;.img;.gzip;.gz;.tgz;.001;.r00;.arj;.z;.xz;.lzh;.lha;.jar;.bz2;.bzip2;.arc;.zpaq;.nz;.rar5;.wim;.zipx;.tbz;.tbz2;.txz;.uue;.lzma;.uha;.pja;.dmg;.ear;.cramfs;.war;.apk;.ipa;.cba;.cb7;.cbr;.cbt;.cbz;";
        /// <summary>
        /// Shared result of CheckFileAssociation: it is reset on each call and then collects the
        /// failing extensions, each followed by a semicolon.
        /// </summary>
        public static string MissingExt = "";
        /// <summary>
        /// Path under HKEY_CURRENT_USER that GetProgramPath opens to refresh the stored "Path"
        /// value.
        /// </summary>
        public static string MainRegKey = @"Software\fensaNia.com\BulkZip";

        /// <summary>
        /// These properties are filled from the command line in Main, and only for the argument
        /// counts it accepts.
        /// </summary>
        public static string ProgramID { get; set; }
        public static string ProgramName { get; set; }
        public static string ProgFileExtDesc { get; set; }
        public static string ProgramFile { get; set; }
        public static string ProgramPath { get; set; }
        public static string ProgramIcon { get; set; }
        public static string ProgramDescription { get; set; }
        public static string ProgramAuthor { get; set; }
        public static string strOperation { get; set; }
        public static string ExtensionList { get; set; }
        public static string ProgramRegistryKey { get; set; }

        /// <summary>
        /// The registry writes below need elevation, so without administrator rights or without any
        /// arguments Main returns without doing anything.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            if (IsAdministrator() && args.Length > 0) // only execute if we are running as administrator
            {

                // File.AppendAllText does not create missing folders, so the log folder must exist
                // before a helper logs an error.
                if (!new FileInfo(ErrLogFile).Directory.Exists) new FileInfo(ErrLogFile).Directory.Create();

                AssociationManager objAssocMng = new AssociationManager();
                DefaultProgramManager objDefProgram = new DefaultProgramManager();

                strOperation = args[0];
                // An apply run needs exactly ten arguments: operation, ProgID, name, extension
                // description, registry key, program file, icon, description, author and extension
                // list. Any other count skips the apply branch.
                if (args.Length == 10)
                {
                    ProgramID = args[1];
                    ProgramName = args[2];
                    ProgFileExtDesc = args[3];
                    ProgramRegistryKey = args[4];
                    ProgramFile = args[5];
                    // Derived from the program file, e.g. "C:\Apps\x.exe" gives "C:\Apps".
                    ProgramPath = new FileInfo(ProgramFile).DirectoryName;
                    ProgramIcon = args[6];
                    ProgramDescription = args[7];
                    ProgramAuthor = args[8];
                    ExtensionList = args[9];

                    //if apply, add the extension to the list
                    if (strOperation == "Apply" && !string.IsNullOrEmpty(ExtensionList))
                    {

                        // The ProgID keys are written first so the extensions associated
                        // afterwards point at a ProgID that already exists.
                        objAssocMng.CreateProgramID(ProgramID, ProgFileExtDesc, ProgramFile, ProgramIcon, ProgramAuthor, ProgramDescription);

                        objDefProgram.AddToDefaultList(ProgramID, ProgramName, ProgramRegistryKey, ProgramFile, ProgramIcon, ProgramDescription);

                        ApplyFileAssociation(ProgramID, ProgramRegistryKey, ExtensionList);

                    }
                }
                else if (args.Length == 3 && strOperation == "Remove")
                {
                    ProgramID = args[1];
                    ProgramRegistryKey = args[2];
                    // Uses the full SupportedExt list rather than a passed list.
                    // RemoveFileAssociation only deletes extensions that currently point at this
                    // ProgID, so other handlers' extensions stay untouched.
                    RemoveFileAssociation(ProgramID, ProgramRegistryKey, SupportedExt);
                    objAssocMng.RemoveProgramID(ProgramID);
                    objDefProgram.RemoveFromDefaultList(ProgramID, ProgramRegistryKey);
                }

            }
        }

        /// <summary>
        /// Returns true when every extension in the list was processed. On the first exception it
        /// logs the error, returns false and leaves the remaining extensions unprocessed.
        /// </summary>
        public static bool ApplyFileAssociation(string _ProgId, string _KeyName, string _strExt)
        {
            try
            {
                DefaultProgramManager objDpm = new DefaultProgramManager();
                string[] tabExt = _strExt.Split(';');
                for (int i = 0; i < tabExt.Length; i++)
                {
                    FileAssociationInfo fai = new FileAssociationInfo(tabExt[i]);
                    // An extension is rewritten when it has no entry, or when any of ProgID,
                    // ProgIDRoaming or ProgIDWindows differs from the target. Extensions already
                    // fully pointing at the ProgID are left alone.
                    if (!string.IsNullOrEmpty(tabExt[i]) && (!fai.Exists || fai.ProgID != _ProgId || fai.ProgIDRoaming != _ProgId || fai.ProgIDWindows != _ProgId))
                    {
                        //This creates the extension association
                        fai.Create(_ProgId, PerceivedTypes.Compressed, string.Empty, new string[] { _ProgId });
                    }

                    //allow user to change this extension default value
                    objDpm.AddExtToDefaultList(_ProgId, _KeyName, tabExt[i]);
                }
                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText(ErrLogFile, "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + ex.ToString() + Environment.NewLine);
            }

            return false;
        }


        /// <summary>
        /// Removes only the associations that belong to ProgId. For ".zip;.rar;", with .zip owned
        /// by ProgId and .rar owned elsewhere, only .zip is deleted and taken off the default list.
        /// </summary>
        public static bool RemoveFileAssociation(string ProgId, string KeyName, string strExt)
        {
            try
            {
                DefaultProgramManager objDpm = new DefaultProgramManager();
                string[] tabExt = strExt.Split(';');
                for (int i = 0; i < tabExt.Length; i++)
                {
                    FileAssociationInfo fai = new FileAssociationInfo(tabExt[i]);
                    if (!string.IsNullOrEmpty(tabExt[i]) && fai.Exists && fai.ProgID == ProgId)
                    {
                        fai.Delete();
                        objDpm.RemoveExtFromDefaultList(ProgId, KeyName, tabExt[i]);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText(ErrLogFile, "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + ex.ToString() + Environment.NewLine);
            }

            return false;
        }


        /// <summary>
        /// Returns true only if every non-empty extension fully matches: an entry exists, the three
        /// ProgID values equal ProgId, and the default list contains it. With bCheckAllExt false it
        /// stops at the first failure, so MissingExt then holds just that extension.
        /// </summary>
        public static bool CheckFileAssociation(string strExt, string ProgId, string KeyName, bool bCheckAllExt = false)
        {
            DefaultProgramManager objDpm = new DefaultProgramManager();
            // Cleared on every call, so MissingExt always reflects only the latest check.
            MissingExt = "";
            string[] tabExt = strExt.Split(';');
            bool returnResult = true;
            for (int i = 0; i < tabExt.Length; i++)
            {
                FileAssociationInfo fai = new FileAssociationInfo(tabExt[i]);

                if (!string.IsNullOrEmpty(tabExt[i]) && ( !fai.Exists || fai.ProgID != ProgId  ||  fai.ProgIDWindows != ProgId  ||  fai.ProgIDRoaming != ProgId  ||   !objDpm.CheckExtFromDefaultList(ProgId, KeyName, tabExt[i]) ))
                {
                    returnResult = false;
                    // Example: for ".zip;.rar;", where .zip matches and .rar does not, MissingExt
                    // becomes ".rar;" and the method returns false.
                    MissingExt = MissingExt  + tabExt[i] + ";";
                    if (!bCheckAllExt)
                    {
                        break;
                    }
                }
            }

            return returnResult;
        }


        /// <summary>
        /// Checks the role of the identity the process currently runs under; Main uses this to
        /// refuse work without administrator rights.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Points one extension at the fixed ProgID string and writes a per-user UserChoice entry
        /// for it. The ProgID keys are created first when they are missing, and errors are logged
        /// rather than thrown.
        /// </summary>
        public static void Register(string Extension)
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(Extension, true);

            try
            {
                // The probe only tests whether the ProgID key exists and is disposed at once;
                // CreateProgramExtension runs only when it is absent.
                using (RegistryKey probe = Registry.ClassesRoot.OpenSubKey("BulkZip")) if (probe == null) CreateProgramExtension();

                if (key != null) key.Close();
                // The extension key is reopened after the ProgID check and created when absent, so
                // the default-value write always has a writable key.
                key = Registry.ClassesRoot.OpenSubKey(Extension, true);
                if (key == null) key = Registry.ClassesRoot.CreateSubKey(Extension);

                key.SetValue("", "BulkZip");

                string associationKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + Extension + @"\UserChoice";
                // The UserChoice key is opened with ChangePermissions so its access rules can be
                // replaced before values are written to it.
                RegistryKey associationKey = Registry.CurrentUser.OpenSubKey(associationKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
                if (associationKey == null)
                {
                    Registry.CurrentUser.CreateSubKey(associationKeyPath).Close();
                    associationKey = Registry.CurrentUser.OpenSubKey(associationKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
                }

                if (associationKey != null)
                {
                    RegistrySecurity rsecurity = new RegistrySecurity();
                    rsecurity.AddAccessRule(new RegistryAccessRule("Administrator", RegistryRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    associationKey.SetAccessControl(rsecurity);

                    associationKey.Close();
                    associationKey = Registry.CurrentUser.OpenSubKey(associationKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);

                    string subKeyUsr = Environment.UserDomainName + "\\" + Environment.UserName;
                    RegistrySecurity rsecurity2 = new RegistrySecurity();
                    rsecurity2.AddAccessRule(
                    new RegistryAccessRule(
                    subKeyUsr,
                    RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                    associationKey.GetAccessControl();
                    associationKey.SetAccessControl(rsecurity2);

                    if (associationKey != null)
                    {
                        associationKey.SetValue("", "BulkZipe");
                        associationKey.SetValue("Progid", "BulkZip");
                        associationKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(ErrLogFile, "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + ex.ToString() + Environment.NewLine);
            }
            // Runs after the try/catch, so the extension key is closed on both the success path
            // and the error path.
            if (key != null) key.Close();
        }
        /// <summary>
        /// Creates the fixed ProgID with a DefaultIcon and an open command built from the path of
        /// the running assembly.
        /// </summary>
        public static void CreateProgramExtension()
        {
            string progid = "BulkZip";
            string programPath = GetProgramPath();
            // Example: for "C:\Apps\x.exe" the command becomes "C:\Apps\x.exe" "o" "%1", and the
            // shell replaces %1 with the path of the opened file.
            string open = "\"" + programPath + "\" \"o\" \"%1\"";
            // The ",0" suffix selects the first icon resource inside the executable.
            string defaultIcon = programPath + ",0";

            RegistryKey key3 = null;
            RegistryKey key4 = null;

            try
            {
                key3 = Registry.ClassesRoot.CreateSubKey(progid + @"\DefaultIcon");
                if (key3 != null) key3.SetValue("", defaultIcon);

                key4 = Registry.ClassesRoot.CreateSubKey(progid + @"\shell\Open\command");
                if (key4 != null) key4.SetValue("", open);

            }
            catch (Exception ex)
            {
                File.AppendAllText(ErrLogFile, "Module : " + MethodBase.GetCurrentMethod().Name + Environment.NewLine + ex.ToString() + Environment.NewLine);
            }
            // The keys are closed after the try/catch so a failed write does not leave handles
            // open.
            if (key3 != null) key3.Close();
            if (key4 != null) key4.Close();
        }



        /// <summary>
        /// Always returns the location of the executing assembly. As a side effect it overwrites
        /// the stored "Path" value under MainRegKey, but only when that value already exists.
        /// </summary>
        public static string GetProgramPath()
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(MainRegKey, true);
            if (regKey != null)
            {
                string storedPath = regKey.GetValue("Path") as string;
                if (storedPath != null)
                {
                    regKey.SetValue("Path", Assembly.GetExecutingAssembly().Location);
                }
            }
            if (regKey != null) regKey.Close();

            return Assembly.GetExecutingAssembly().Location;
        }
    }
    /// <summary>
    /// Instance helper for ProgID keys and extension associations. Its methods report failure
    /// through the bool they return and keep the exception message in LastError instead of
    /// throwing.
    /// </summary>
    public class AssociationManager
    {
        private string LastError = "";
        /// <summary>
        /// Returns true only when the ProgID key, its DefaultIcon subkey and its shell\open\command
        /// subkey all exist under HKEY_CLASSES_ROOT.
        /// </summary>
        public bool CheckProgramRegistered(string _ProgramID)
        {
            RegistryKey regMainKey = null;
            RegistryKey regKey = null;
            try
            {
                regMainKey = Registry.ClassesRoot.OpenSubKey(_ProgramID);
                if (regMainKey != null)
                {

                    regKey = Registry.ClassesRoot.OpenSubKey(_ProgramID + "\\DefaultIcon");
                    if (regKey != null)
                    {
                        // regKey is reused for the command subkey, so the DefaultIcon handle is
                        // closed first; the finally block closes whichever handle is still open.
                        regKey.Close();
                        regKey = Registry.ClassesRoot.OpenSubKey(_ProgramID + "\\shell\\open\\command");
                        if (regKey != null)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            finally
            {
                if (regMainKey != null)
                {
                    regMainKey.Close();
                }
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the same ProgID layout under HKEY_CLASSES_ROOT and then under
        /// HKLM\SOFTWARE\Classes. It returns true only if both writes finish; otherwise it records
        /// the message and closes any open key in the finally block.
        /// </summary>
        public bool CreateProgramID(string _ProgramID, string _ProgExtDesc, string _ProgramFile, string _ProgramIcon, string _ProgramAuthor, string _ProgramDescription)
        {
            LastError = "";

            // Example: "C:\Apps\x.exe" becomes the open command "C:\Apps\x.exe" "%1".
            string Command = "\"" + _ProgramFile + "\" \"%1\"";
            RegistryKey regMainKey = null;
            try
            {
                regMainKey = Registry.ClassesRoot.OpenSubKey(_ProgramID, true);
                if (regMainKey == null)
                {
                    regMainKey = Registry.ClassesRoot.CreateSubKey(_ProgramID);
                }

                CreateProgramID(_ProgramID, _ProgExtDesc, _ProgramIcon, _ProgramAuthor, Command, _ProgramDescription, ref regMainKey);

                // The first key is closed before the variable is reused for the HKLM copy.
                regMainKey.Close();
                regMainKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + _ProgramID, true);
                if (regMainKey == null)
                {
                    regMainKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\" + _ProgramID);
                }
                CreateProgramID(_ProgramID, _ProgExtDesc, _ProgramIcon, _ProgramAuthor, Command, _ProgramDescription, ref regMainKey);

                regMainKey.Dispose();
                // Setting the variable to null keeps the finally block from closing a key that was
                // already disposed.
                regMainKey = null;

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            finally
            {
                if (regMainKey != null) regMainKey.Close();
            }

            return false;

        }

        /// <summary>
        /// Fills an already opened ProgID key with the description, the DefaultIcon, the
        /// Application values and the open command, creating each subkey when missing. It closes
        /// the subkeys it opens, while the caller keeps ownership of the main key.
        /// </summary>
        private static void CreateProgramID(string _ProgramID, string _ProgExtDesc, string _ProgramIcon, string _ProgramAuthor, string Command, string _ProgramDescription, ref RegistryKey regMainKey)
        {
            RegistryKey regKey = null;
            RegistryKey regCommandKey = null;
            RegistryKey regAppKey = null;

            if (regMainKey != null)
            {
                regMainKey.SetValue("", _ProgExtDesc);
            }

            regKey = regMainKey.OpenSubKey("DefaultIcon", true);
            if (regKey == null)
            {
                regKey = regMainKey.CreateSubKey("DefaultIcon");
            }
            if (regKey != null)
            {
                regKey.SetValue("", _ProgramIcon);
            }

            regAppKey = regMainKey.OpenSubKey("Application", true);
            if (regAppKey == null)
            {
                regAppKey = regMainKey.CreateSubKey("Application");
            }
            if (regAppKey != null)
            {
                regAppKey.SetValue("ApplicationCompany", _ProgramAuthor);
                regAppKey.SetValue("ApplicationIcon", _ProgramIcon);
            }

            regCommandKey = regMainKey.OpenSubKey(@"shell\open\command", true);
            if (regCommandKey == null)
            {
                regCommandKey = regMainKey.CreateSubKey(@"shell\open\command");
            }
            if (regCommandKey != null)
            {
                regCommandKey.SetValue("", Command);
            }

            if (regKey != null) regKey.Close();
            if (regCommandKey != null) regCommandKey.Close();
            if (regAppKey != null) regAppKey.Close();

        }

        /// <summary>
        /// Deletes the ProgID tree from HKEY_CLASSES_ROOT and then from HKLM\SOFTWARE\Classes. Each
        /// root is first probed with an open-and-close, so a missing key is skipped instead of
        /// making DeleteSubKeyTree throw.
        /// </summary>
        public bool RemoveProgramID(string _ProgramID)
        {
            LastError = "";
            RegistryKey regMainKey = null;
            try
            {

                regMainKey = Registry.ClassesRoot.OpenSubKey(_ProgramID);
                if (regMainKey != null)
                {
                    regMainKey.Close();
                    Registry.ClassesRoot.DeleteSubKeyTree(_ProgramID);
                }

                // When the first delete already removed the HKLM copy, this open finds nothing and
                // the second delete is skipped.
                regMainKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + _ProgramID);
                if (regMainKey != null)
                {
                    regMainKey.Close();
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\" + _ProgramID);
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return false;
        }

        #region "File Association methods"

        /// <summary>Tests whether a given list of extensions are associated with the given <paramref name="progId"/>.
        /// Returns an array containing the items in <paramref name="extensions"/> that are NOT associated.</summary>
        /// <remarks><paramref name="extensions"/> can be either a params array or a <see cref="System.String"/> array.</remarks>
        public string[] CheckAssociation(string progId, params string[] extensions)
        {
            List<string> nonAssociatedExtensions = new List<string>();

            foreach (string extension in extensions)
            {
                FileAssociationInfo fai = new FileAssociationInfo(extension);
                // Only the plain ProgID is compared here, unlike CheckFileAssociation, which also
                // checks the roaming and Windows ProgIDs and the default list.
                if (!fai.Exists || fai.ProgID != progId)
                    nonAssociatedExtensions.Add(extension);
            }

            return nonAssociatedExtensions.ToArray();
        }

        /// <summary>Associates a list of file extensions with a given Program ID and executable.</summary>
        /// <remarks><paramref name="extensions"/> can be either a params array or a <see cref="System.String"/> array.</remarks>
        public void Associate(string progId, string executablePath, params string[] extensions)
        {
            foreach (string extension in extensions)
            {
                FileAssociationInfo fai = new FileAssociationInfo(extension);
                if (!fai.Exists)
                    fai.Create(progId);

                // ProgID is assigned even for newly created entries, so existing extensions owned
                // by another program are taken over as well.
                fai.ProgID = progId;
            }

            // After the extensions are linked, the program entry is created if needed and given an
            // "open" verb for the executable.
            ProgramAssociationInfo pai = new ProgramAssociationInfo(progId);
            if (!pai.Exists)
                pai.Create();

            pai.AddVerb(new ProgramVerb("open", executablePath));
        }

        /// <summary>
        /// Same extension linking as the overload above, but it leaves the program entry and its
        /// verbs untouched.
        /// </summary>
        public void Associate(string progId, params string[] extensions)
        {
            foreach (string extension in extensions)
            {
                FileAssociationInfo fai = new FileAssociationInfo(extension);
                if (!fai.Exists)
                    fai.Create(progId);

                fai.ProgID = progId;
            }
        }



        #endregion

    }


}
