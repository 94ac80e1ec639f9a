/*
 * Checks the Archive class and the ExoticArchive console program against a small ACE sample:
 * listing, extraction of all or chosen entries, overwrite handling, opening one entry into the
 * temp folder, and the console's output and exit codes. Each test gets its own temp folder, which
 * Dispose removes. Extractions finish by raising _ExtractionDone, so the tests hook a reset event
 * to it and wait before checking the files on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using ExoticArchive;
using Xunit;

// The wrapper's events and FileList are static, and the registry is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ArchiveTests : IDisposable
{
    /// <summary>
    /// Test data sits beside the test binaries: sample.ace, escape.ace and notanarchive.txt, while
    /// missing.ace is expected to be absent.
    /// </summary>
    static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    static readonly string Sample = Path.Combine(Data, "sample.ace");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes to a fresh, uniquely named
    /// folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "archive-test-" + Guid.NewGuid().ToString("N"));
    readonly ManualResetEvent done = new ManualResetEvent(false);

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// The done handler is attached before any extraction starts, so the event cannot be missed.
    /// </summary>
    Archive Open(string file)
    {
        Archive archive = new Archive();
        Assert.True(archive.OpenArchive(file));
        archive._ExtractionDone += e => done.Set();
        return archive;
    }

    void WaitDone()
    {
        // If the done event is not raised within 20 seconds, the test fails instead of hanging.
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(20)), "the done event was not raised");
    }

    string Read(string entry)
    {
        // Forward slashes in entry paths such as "docs/guide.txt" are passed to Path.Combine
        // unchanged.
        return File.ReadAllText(Path.Combine(folder, entry));
    }

    [Fact]
    public void OpenArchiveListsTheEntries()
    {
        Archive archive = Open(Sample);

        // Names keep the backslash with which they are stored in the archive, whatever the
        // platform.
        Assert.Equal(new[] { "readme.txt", "notes.txt", "docs\\guide.txt" }, archive.Filenames);
        Assert.Equal(new ulong[] { 28, 26, 23 }, archive.Filesizes);
        // All three times have even seconds, which is the only kind an MS-DOS timestamp can hold.
        Assert.Equal(new[] { new DateTime(2021, 3, 14, 15, 9, 26), new DateTime(2020, 12, 31, 23, 59, 58), new DateTime(2019, 7, 4, 8, 30, 0) }, archive.Time);
        Assert.Equal(3, archive.FileCount);
        // The total uncompressed size is 28 + 26 + 23 = 77.
        Assert.Equal(77UL, archive.UncompressedSize);
        Assert.Equal((ulong)new FileInfo(Sample).Length, archive.CompressedSize);
        Assert.True(archive.Test());
    }

    [Fact]
    public void AFileThatIsNotAnArchiveDoesNotOpen()
    {
        Assert.False(new Archive().OpenArchive(Path.Combine(Data, "notanarchive.txt")));
        Assert.False(new Archive().OpenArchive(Path.Combine(Data, "missing.ace")));
    }

    [Fact]
    public void ExtractArchiveWritesEveryEntry()
    {
        Open(Sample).ExtractArchive(folder);
        WaitDone();

        Assert.Equal("Hello from the ACE archive.\n", Read("readme.txt"));
        Assert.Equal("Two entries and a folder.\n", Read("notes.txt"));
        Assert.Equal("A file in a subfolder.\n", Read("docs/guide.txt"));
    }

    [Fact]
    public void ExtractFilesWritesOnlyTheChosenEntries()
    {
        Archive archive = Open(Sample);
        List<string> progress = new List<string>();
        archive._ExtractProg += e => progress.Add(e.FileName + "|" + e.PercentDone);

        // Indexes 0 and 2 pick readme.txt and docs\guide.txt. The progress list records one line
        // per event, and the expected values are 0 and 50.
        archive.ExtractFiles(folder, new[] { 0, 2 });
        WaitDone();

        Assert.Equal(new[] { "readme.txt|0", "docs\\guide.txt|50" }, progress);
        Assert.Equal("A file in a subfolder.\n", Read("docs/guide.txt"));
        Assert.False(File.Exists(Path.Combine(folder, "notes.txt")));
    }

    [Fact]
    public void AutoExtractArchiveNeedsNoOpenArchive()
    {
        Archive archive = new Archive();
        archive._ExtractionDone += e => done.Set();

        // No OpenArchive call is made first; the archive path is passed straight to
        // AutoExtractArchive.
        archive.AutoExtractArchive(Sample, folder);
        WaitDone();

        Assert.Equal("Two entries and a folder.\n", Read("notes.txt"));
    }

    [Fact]
    public void AFileThatExistsIsOverwrittenOnlyWhenTheHandlerSaysSo()
    {
        Directory.CreateDirectory(folder);
        // Only notes.txt exists beforehand, so it is the only name the handler is asked about.
        // Refusing keeps "kept" while the other entries are still written.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
        Archive archive = Open(Sample);
        List<string> asked = new List<string>();
        archive._FileExists += e => { asked.Add(Path.GetFileName(e.FileName)); e.Overwrite = false; };

        archive.ExtractArchive(folder);
        WaitDone();

        Assert.Equal(new[] { "notes.txt" }, asked);
        Assert.Equal("kept", Read("notes.txt"));
        Assert.Equal("Hello from the ACE archive.\n", Read("readme.txt"));
    }

    [Fact]
    public void OpenFileExtractsTheEntryIntoTheTempFolder()
    {
        // OpenFile(2) is expected to extract docs\guide.txt below this folder in the temp
        // directory before it tries to launch the file. The file is deleted first so the check
        // reads a fresh copy.
        string opened = Path.Combine(Path.GetTempPath(), "lorvadexExotic", "docs", "guide.txt");
        if (File.Exists(opened)) File.Delete(opened);
        Archive archive = Open(Sample);

        // Mono's shell can't open a document: Process.Start says "Access denied".
        Assert.Throws<Win32Exception>(() => archive.OpenFile(2));
        Assert.Equal("A file in a subfolder.\n", File.ReadAllText(opened));

        // Opening entry 1 of escape.ace must fail, and no outside.txt may appear directly in the
        // temp folder.
        Archive escape = Open(Path.Combine(Data, "escape.ace"));
        Assert.False(escape.OpenFile(1));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "outside.txt")));
    }

    /// <summary>
    /// One line per entry: a number counted from 1, the entry count, the stored name, two sizes and
    /// the time.
    /// </summary>
    const string Listing = "1|3|readme.txt|28|28|2021-03-14 15:09:26\n2|3|notes.txt|26|26|2020-12-31 23:59:58\n3|3|docs\\guide.txt|23|23|2019-07-04 08:30:00\n";

    [Fact]
    public void ConsoleListsTheArchive()
    {
        string output;
        // Given only an archive, the console prints the listing and exits with 0.
        Assert.Equal(0, MonoProcess.Run("ExoticArchive.exe", out output, Sample));
        Assert.Equal(Listing, output);
    }

    [Fact]
    public void ConsoleExtractsTheArchive()
    {
        string output;
        Assert.Equal(0, MonoProcess.Run("ExoticArchive.exe", out output, Sample, folder));
        // Each entry reports one progress line at 100, followed by the line printed by the done
        // event.
        Assert.Equal(Listing + " Extracting readme.txt|100\n Extracting notes.txt|100\n Extracting docs\\guide.txt|100\nExtract Done\n", output);
        Assert.Equal("A file in a subfolder.\n", Read("docs/guide.txt"));
    }

    [Fact]
    public void ConsoleExtractsTheNamedEntries()
    {
        string output;
        // The second name has a leading space, yet notes.txt is still extracted. No progress lines
        // are expected for named entries, only the listing and "Extract Done".
        Assert.Equal(0, MonoProcess.Run("ExoticArchive.exe", out output, Sample, folder, "docs\\guide.txt", " notes.txt"));
        Assert.Equal(Listing + "Extract Done\n", output);
        Assert.Equal(new[] { "docs", "notes.txt" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ConsoleFailsOnAFileThatIsNotAnArchive()
    {
        string output;
        // A file that is not an archive gives exit code 1 and a message naming the file.
        Assert.Equal(1, MonoProcess.Run("ExoticArchive.exe", out output, Path.Combine(Data, "notanarchive.txt")));
        Assert.Contains("notanarchive.txt", output);
    }
}
