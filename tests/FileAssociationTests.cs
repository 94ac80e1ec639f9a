/*
 * Exercises the registry side of the association code: FileAssociationInfo and
 * ProgramAssociationInfo directly, the StartApp, AssociationManager and DefaultProgramManager
 * classes in process, and the Apply and Remove commands of FileAssociation.exe in a child process.
 * Tests use their own ProgID, program key and dummy extensions, plus two of the program's
 * supported extensions because Remove only walks those. Dispose deletes every key the tests can
 * create and ignores the ones that are missing. A last test points OsInfo at a fake sysfs tree
 * through WMI_ROOT.
 */
using System;
using System.IO;
using System.Linq;
using FileAssociation;
using Microsoft.Win32;
using Xunit;

public class FileAssociationTests : IDisposable
{
    const string ProgId = "FaTest.Archive";
    const string KeyName = "FaTestArchiver";
    const string Capabilities = @"SOFTWARE\" + KeyName + @"\Capabilities";
    static readonly string[] Extensions = { ".fatst1", ".fatst2", ".fatst3" };
    // Remove only walks the program's own list of extensions, so Apply and Remove are tried on two of them.
    static readonly string[] Supported = { ".uha", ".pja" };

    /// <summary>
    /// A new DefaultProgramManager is created on each read just to reach its localKey, the root
    /// under which the SOFTWARE paths below are created and checked.
    /// </summary>
    static RegistryKey LocalKey
    {
        get { return new DefaultProgramManager().localKey; }
    }

    // Main makes the error log's folder before anything logs; the tests call the program past Main.
    public FileAssociationTests()
    {
        new FileInfo(StartApp.ErrLogFile).Directory.Create();
    }

    public void Dispose()
    {
        // FileAssociationInfo.Delete and the false arguments below tolerate missing keys, so
        // cleanup works whichever keys a test actually made.
        foreach (string extension in Extensions.Concat(Supported))
            new FileAssociationInfo(extension).Delete();
        Registry.ClassesRoot.DeleteSubKeyTree(ProgId, false);
        LocalKey.DeleteSubKeyTree(@"SOFTWARE\Classes\" + ProgId, false);
        LocalKey.DeleteSubKeyTree(@"SOFTWARE\" + KeyName, false);
    }

    // Mono keeps an open key's values in memory, so keys are closed before another process writes them.
    static void CreateFileAssociationsKey()
    {
        LocalKey.CreateSubKey(Capabilities + @"\FileAssociations").Close();
    }

    static void Apply(string extensions)
    {
        string output;
        // The arguments are the ProgID, the ProgID's description, the program key name, the
        // executable, the icon, two text fields and a semicolon-separated extension list with a
        // trailing semicolon. The open command built from the executable is checked in the first
        // test.
        Assert.Equal(0, MonoProcess.Run("FileAssociation.exe", out output, "Apply", ProgId, "FA Test", "FA test archive", KeyName,
            @"C:\Program Files\FaTest\FaTest.exe", @"C:\Program Files\FaTest\FaTest.exe,0", "An archiver", "FA Tests", extensions));
    }

    /// <summary>
    /// The key must exist, because a missing key makes opened null and GetValue then throws.
    /// </summary>
    static string Value(RegistryKey root, string key, string name)
    {
        using (RegistryKey opened = root.OpenSubKey(key))
        {
            return opened.GetValue(name) as string;
        }
    }

    [Fact]
    public void ApplyAndRemoveWriteAndClearTheAssociations()
    {
        CreateFileAssociationsKey();

        Apply(".uha;.pja;");

        FileAssociationInfo fai = new FileAssociationInfo(".pja");
        // Apply must write the same ProgID into the extension key and into both UserChoice keys.
        Assert.Equal(new[] { ProgId, ProgId, ProgId }, new[] { fai.ProgID, fai.ProgIDWindows, fai.ProgIDRoaming });
        Assert.Equal("compressed", Value(Registry.ClassesRoot, ".pja", "PerceivedType"));
        Assert.Equal("FA test archive", Value(Registry.ClassesRoot, ProgId, ""));
        Assert.Equal("\"C:\\Program Files\\FaTest\\FaTest.exe\" \"%1\"", Value(Registry.ClassesRoot, ProgId + @"\shell\open\command", ""));
        // The program's Capabilities\FileAssociations list maps each applied extension to the
        // ProgID.
        Assert.Equal(ProgId, Value(LocalKey, Capabilities + @"\FileAssociations", ".uha"));
        Assert.True(StartApp.CheckFileAssociation(".uha;.pja;", ProgId, KeyName));

        // A hive whose Default Programs list does not name the program is passed over.
        LocalKey.CreateSubKey(@"SOFTWARE\RegisteredApplications").Close();
        string output;
        // Remove must delete the extension keys, the UserChoice keys, the ProgID key and the
        // program's Capabilities key.
        Assert.Equal(0, MonoProcess.Run("FileAssociation.exe", out output, "Remove", ProgId, KeyName));

        Assert.False(new FileAssociationInfo(".uha").Exists);
        Assert.Null(fai.ProgIDWindows);
        Assert.Null(Registry.ClassesRoot.OpenSubKey(ProgId));
        Assert.Null(LocalKey.OpenSubKey(Capabilities));
    }

    [Fact]
    public void CheckFileAssociationCollectsTheMissingExtensions()
    {
        CreateFileAssociationsKey();
        Apply(".fatst1;");

        // Only .fatst1 was applied. By default the check records just the first missing extension,
        // while passing true as the fourth argument collects every one.
        Assert.False(StartApp.CheckFileAssociation(".fatst1;.fatst2;.fatst3;", ProgId, KeyName));
        Assert.Equal(".fatst2;", StartApp.MissingExt);

        Assert.False(StartApp.CheckFileAssociation(".fatst1;.fatst2;.fatst3;", ProgId, KeyName, true));
        Assert.Equal(".fatst2;.fatst3;", StartApp.MissingExt);

        // An extension that points elsewhere in one view only is missing too.
        Registry.SetValue(Registry.CurrentUser.Name + @"\Software\Microsoft\Windows\Roaming\OpenWith\FileExts\.fatst1\UserChoice", "ProgId", "Other");
        // Changing only the roaming UserChoice is enough to make .fatst1 count as missing.
        Assert.False(StartApp.CheckFileAssociation(".fatst1;", ProgId, KeyName));
    }

    [Fact]
    public void RegisterPointsTheExtensionAtTheProgramsOwnProgId()
    {
        // Register chooses its own ProgID, so the test reads it back from the extension's default
        // value and deletes that key itself, since Dispose does not know its name.
        StartApp.Register(".fatst3");

        string progId = Value(Registry.ClassesRoot, ".fatst3", "");
        Assert.Equal("\"" + typeof(StartApp).Assembly.Location + "\" \"o\" \"%1\"", Value(Registry.ClassesRoot, progId + @"\shell\Open\command", ""));
        Registry.ClassesRoot.DeleteSubKeyTree(progId);
    }

    [Fact]
    public void AssociateAndCheckAssociation()
    {
        AssociationManager manager = new AssociationManager();
        // .fatst2 starts out pointing at another ProgID; Associate must move it, so only the
        // untouched .fatst3 is reported as not associated.
        new FileAssociationInfo(".fatst2").Create("Other");

        manager.Associate(ProgId, "/usr/bin/fatest", ".fatst1", ".fatst2");

        Assert.Equal(new[] { ".fatst3" }, manager.CheckAssociation(ProgId, Extensions));
        Assert.Equal("/usr/bin/fatest", Value(Registry.ClassesRoot, ProgId + @"\shell\open\command", ""));

        // Pointing .fatst1 at another ProgID makes it unassociated again, and the result keeps the
        // order of Extensions.
        manager.Associate("Other", new[] { ".fatst1" });
        Assert.Equal(new[] { ".fatst1", ".fatst3" }, manager.CheckAssociation(ProgId, Extensions));
    }

    [Fact]
    public void AProgramIsRegisteredOnlyWithItsIconAndOpenCommand()
    {
        AssociationManager manager = new AssociationManager();
        // A ProgID with only an open verb does not count as registered; it counts once
        // CreateProgramID has written the full entry, and again not after RemoveProgramID.
        new ProgramAssociationInfo(ProgId).AddVerb(new ProgramVerb("open", "/usr/bin/fatest"));
        Assert.False(manager.CheckProgramRegistered(ProgId));

        manager.CreateProgramID(ProgId, "FA test archive", "/usr/bin/fatest", "/usr/share/fatest.ico", "FA Tests", "An archiver");
        Assert.True(manager.CheckProgramRegistered(ProgId));

        Assert.True(manager.RemoveProgramID(ProgId));
        Assert.False(manager.CheckProgramRegistered(ProgId));
    }

    [Fact]
    public void DefaultProgramsExtensionList()
    {
        DefaultProgramManager manager = new DefaultProgramManager();
        CreateFileAssociationsKey();

        Assert.True(manager.AddExtToDefaultList(ProgId, KeyName, ".fatst1"));
        Assert.True(manager.CheckExtFromDefaultList(ProgId, KeyName, ".fatst1"));
        Assert.False(manager.CheckExtFromDefaultList("Other", KeyName, ".fatst1"));
        Assert.False(manager.CheckExtFromDefaultList(ProgId, KeyName, ".fatst2"));

        // Removal leaves the extension's value in place as an empty string instead of deleting it,
        // and the check then fails.
        Assert.True(manager.RemoveExtFromDefaultList(ProgId, KeyName, ".fatst1"));
        Assert.Equal("", Value(LocalKey, Capabilities + @"\FileAssociations", ".fatst1"));
        Assert.False(manager.CheckExtFromDefaultList(ProgId, KeyName, ".fatst1"));

        // An empty extension is rejected by both add and remove.
        Assert.False(manager.AddExtToDefaultList(ProgId, KeyName, ""));
        Assert.False(manager.RemoveExtFromDefaultList(ProgId, KeyName, ""));
    }

    [Fact]
    public void HardwareSerialsAreCleaned()
    {
        string root = Path.Combine(Path.GetTempPath(), "wmi-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "sys/class/dmi/id"));
        Directory.CreateDirectory(Path.Combine(root, "sys/block/sda/device"));
        File.WriteAllText(Path.Combine(root, "sys/class/dmi/id/board_serial"), "AB-12 34\n");
        File.WriteAllText(Path.Combine(root, "sys/block/sda/device/serial"), " WD-7 89X \n");
        // WMI_ROOT makes OsInfo read these fake sysfs files. The expected values have dashes,
        // spaces and newlines stripped, so "AB-12 34\n" becomes "AB1234" and " WD-7 89X \n"
        // becomes "WD789X".
        Environment.SetEnvironmentVariable("WMI_ROOT", root);
        try
        {
            Assert.Equal("AB1234", OsInfo.BaseBoardId());
            Assert.Equal("WD789X", OsInfo.GetHddSerial());

            Directory.Delete(Path.Combine(root, "sys"), true);
            // With the sys tree gone, the board id comes back as an empty string.
            Assert.Equal("", OsInfo.BaseBoardId());
        }
        finally
        {
            // The finally block clears WMI_ROOT and removes the tree even when an assertion fails,
            // so later code reads the real system again.
            Environment.SetEnvironmentVariable("WMI_ROOT", null);
            Directory.Delete(root, true);
        }
    }
}
