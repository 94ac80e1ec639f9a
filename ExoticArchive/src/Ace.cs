/*
 * Wraps a native ACE library, reached through the static AceDllWrapped.AceWrap, to test, list and
 * extract ACE archives. OpenArchive must succeed first: it fills the listing arrays, ArchiveName
 * and the open flag that ExtractArchive, both ExtractFiles overloads and OpenFile rely on.
 * TestArchive and AutoExtractArchive need only a path. Extraction runs on a BackgroundWorker.
 * Progress and overwrite prompts come either from the wrapper's static events, subscribed for one
 * run, or from a per-file loop, and each started run ends by raising Ace_ExtractionDone. With
 * PrintConsole set, steps also write pipe-separated lines to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace ExoticArchive
{
    class Ace
    {
        public delegate void ExtractionDone(System.EventArgs e);
        public event ExtractionDone Ace_ExtractionDone;


        public delegate void FileExists(AceDllWrapped.FileOverwriteArgs e);
        public event FileExists Ace_FileExists;



        public delegate void ExtractionProgress(ProgressArgs e);
        public event ExtractionProgress Ace_ExtractProg;

        public delegate void ExtractionFileChanged(FileArgs e);
        public event ExtractionFileChanged Ace_FileChange;

        /// <summary>
        /// When true, listing and progress lines go to standard output, and the first completed
        /// extraction ends the process with exit code 0 through OnExtractionDone.
        /// </summary>
        public bool PrintConsole = false;

        public String ArchiveName;

        /// <summary>
        /// Holds the same listed names as Filenames; ExtractFiles(int[]) takes the names it
        /// extracts from Filenames and the names it reports in progress from this array.
        /// </summary>
        public String[] ArchiveFilenames;
        public String[] Filenames;
        public DateTime[] DateModified;
        public ulong[] Filesizes;

        /// <summary>
        /// UncompressedSize is the sum of the entries' uncompressed sizes, while CompressedSize is
        /// the length of the archive file on disk rather than a sum over entries.
        /// </summary>
        public ulong UncompressedSize = 0;
        public ulong CompressedSize = 0;

        public int FileCount = 0;

        /// <summary>
        /// Last percentage computed by an ExtractFiles loop, written on the worker thread.
        /// </summary>
        private float PercentageExtracted;

        /// <summary>
        /// Set by OpenArchive only once at least one entry has been listed; the extract methods
        /// return at once while it is false.
        /// </summary>
        private bool bOpen;

        /// <summary>
        /// Raises Ace_ExtractionDone, then in console mode prints a line and exits the process, so
        /// anything after a call to it in a completion handler does not run in that mode.
        /// </summary>
        protected virtual void OnExtractionDone(System.EventArgs e)
        {
            if (Ace_ExtractionDone != null)
                Ace_ExtractionDone(e);

            if (PrintConsole == true)
            {
                Console.WriteLine("Extract Done");
                Environment.Exit(0);
            }
        }

        protected virtual void OnExtractionProgress(ProgressArgs e)
        {
            if (Ace_ExtractProg != null)
                Ace_ExtractProg(e);
        }

        protected virtual void OnExtractionFileChanged(FileArgs e)
        {
            if (Ace_FileChange != null)
                Ace_FileChange(e);

            if (PrintConsole == true)
            {
                Console.WriteLine("Extracting " + e.NewFile + "|" + e.PercentDone);
            }
        }

        protected virtual void OnFileExists(FileArgs e)
        {
        }

        public Ace()
        {
            ArchiveName = "";

            bOpen = false;
        }

        [STAThread]
        public bool TestArchive(string Filename)
        {
            // Succeeds only when the library initialises and can read the archive data into this
            // struct; the struct's contents are then discarded.
            AceDllWrapped.sACEArchiveDataStruc ACEArchiveData = new AceDllWrapped.sACEArchiveDataStruc();

            if (AceDllWrapped.AceWrap.CallAceInitDll() == true)
            {

                if (AceDllWrapped.AceWrap.CallAceReadArchiveData(Filename, ref ACEArchiveData) == true)
                {

                    return true;
                }


            }

            return false;
        }

        /// <summary>
        /// Extracts one listed entry, by index into Filenames, into a fixed subfolder of the temp
        /// directory and passes the result to Process.Start. It needs a prior successful
        /// OpenArchive and returns false when the entry resolves outside that folder or no file
        /// appears.
        /// </summary>
        public bool OpenFile(int index)
        {
            string OpenPath = Path.GetTempPath() + "lorvadexExotic\\";
            string OpenFile = OpenPath + Filenames[index];

            // The entry name comes from the archive, so a name with .. segments could resolve
            // elsewhere; such names are refused before anything is deleted or written.
            if (!IsInsideFolder(OpenFile, OpenPath))
            {
                return false;
            }

            // A stale copy is removed first so the File.Exists check below reflects this
            // extraction; a failed delete is ignored.
            if (Directory.Exists(OpenPath))
            {

                try
                {
                    if (File.Exists(OpenFile))
                    {
                        File.Delete(OpenFile);
                    }
                }
                catch (Exception)
                {
                }
            }

            // The return value is not checked, so success is judged only by the file appearing
            // afterwards.
            AceDllWrapped.AceWrap.CallAceExtract(ArchiveName, Filenames[index], OpenPath, 0);

            if (File.Exists(OpenFile))
            {
                System.Diagnostics.Process.Start(OpenFile);

                return true;
            }

            return false;

        }

        /// <summary>
        /// Resolves both paths to absolute form and tests a case-insensitive prefix match. Example:
        /// root C:\T\a and path C:\T\ab\f would match without the trailing separator, but C:\T\a\
        /// does not prefix it, so the result is false. Any exception from path resolution, such as
        /// invalid characters, counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the archive data and entry listing into the public arrays and size totals; returns
        /// false when initialisation or the read fails.
        /// </summary>
        public bool OpenArchive(string Filename, String dir)
        {
            AceDllWrapped.sACEArchiveDataStruc ACEArchiveData = new AceDllWrapped.sACEArchiveDataStruc();

            if (AceDllWrapped.AceWrap.CallAceInitDll() == true)
            {
                if (AceDllWrapped.AceWrap.CallAceReadArchiveData(Filename, ref ACEArchiveData) == true)
                {
                    FileInfo info = new FileInfo(Filename);

                    CompressedSize = (ulong)info.Length;

                    // The wrapper collects entries into its static FileList, so the list is reset
                    // before CallAceList and read back afterwards.
                    AceDllWrapped.AceWrap.FileList = new List<AceDllWrapped.FileInfo>();
                    AceDllWrapped.AceWrap.CallAceList(Filename, "*.*");

                    Filenames = new string[AceDllWrapped.AceWrap.FileList.Count];
                    Filesizes = new ulong[AceDllWrapped.AceWrap.FileList.Count];
                    ArchiveFilenames = new string[AceDllWrapped.AceWrap.FileList.Count];
                    DateModified = new DateTime[AceDllWrapped.AceWrap.FileList.Count];

                    // Totals restart at zero so a second open on the same instance does not add
                    // onto the first listing.
                    UncompressedSize = 0;
                    FileCount = 0;

                    for (int i = 0; i < AceDllWrapped.AceWrap.FileList.Count; i++)
                    {
                        Filenames[i] = AceDllWrapped.AceWrap.FileList[i].FileName;
                        ArchiveFilenames[i] = AceDllWrapped.AceWrap.FileList[i].FileName;
                        // Filesizes holds each entry's compressed size.
                        UncompressedSize = UncompressedSize + AceDllWrapped.AceWrap.FileList[i].UnCompressedSize;
                        Filesizes[i] = AceDllWrapped.AceWrap.FileList[i].CompressedSize;
                        DateModified[i] = AceDllWrapped.AceWrap.FileList[i].FileDateTime;
                        FileCount = FileCount + 1;
                        // Set inside the loop, so an archive that lists no entries leaves the
                        // instance closed for extraction.
                        bOpen = true;

                        if (PrintConsole == true)
                        {
                            // Fields are one-based position, entry count, name, uncompressed size,
                            // compressed size and timestamp; for the first of three entries the
                            // line begins 1|3|.
                            Console.WriteLine((i + 1) + "|" + AceDllWrapped.AceWrap.FileList.Count + "|" + AceDllWrapped.AceWrap.FileList[i].FileName + "|" + AceDllWrapped.AceWrap.FileList[i].UnCompressedSize + "|" + AceDllWrapped.AceWrap.FileList[i].CompressedSize + "|" + AceDllWrapped.AceWrap.FileList[i].FileDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    ArchiveName = Filename;

                    AceDllWrapped.AceWrap.AceDone();

                    return true;
                }
                else
                {
                    // AceDone runs after either outcome of the read, while a failed initialisation
                    // returns without it.
                    AceDllWrapped.AceWrap.AceDone();
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Extracts every entry of the archive at Filename into ExtractPath on a worker, without
        /// OpenArchive or the open flag; wrapper progress and overwrite events are not subscribed
        /// here.
        /// </summary>
        public void AutoExtractArchive(string Filename, string ExtractPath)
        {
            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (s, args) =>
            {
                AceDllWrapped.sACEArchiveDataStruc ACEArchiveData = new AceDllWrapped.sACEArchiveDataStruc();


                try
                {
                    if (AceDllWrapped.AceWrap.CallAceInitDll() == true)
                    {
                        if (AceDllWrapped.AceWrap.CallAceReadArchiveData(Filename, ref ACEArchiveData) == true)
                        {
                            FileInfo info = new FileInfo(Filename);

                            // Set from the worker thread.
                            CompressedSize = (ulong)info.Length;

                            AceDllWrapped.AceWrap.CallAceExtract(Filename, "*.*", ExtractPath, 0);

                        }

                    }

                }
                catch
                {
                    // A failure shows a message box from the worker thread and is swallowed, so
                    // the completion handler below still raises the done event.
                    MessageBox.Show("Error Extracting " + Filename);
                }
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                OnExtractionDone(new System.EventArgs());
                // The worker is disposed only after the done event has been raised.
                worker.Dispose();
                worker = null;
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Extracts every entry of the opened archive into Filepath; wrapper overwrite and progress
        /// events are forwarded only for the length of this run.
        /// </summary>
        public void ExtractArchive(string Filepath)
        {
            if (bOpen == false) { return; }

            // Subscribing before RunWorkerAsync lets events from the first entry reach the
            // handlers; each run adds one subscription to the static events and its completion
            // removes it.
            AceDllWrapped.AceWrap.FileOverwrite += new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);

            AceDllWrapped.AceWrap._ExtractProg += new AceDllWrapped.AceWrap.ExtractionProgress(AceWrap__ExtractProg);

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (s, args) =>
            {
                try
                {
                    AceDllWrapped.AceWrap.CallAceExtract(ArchiveName, "*.*", Filepath, 0);
                }
                catch (Exception ex)
                {
                    // Rethrowing inside DoWork makes the exception end up in args.Error, which the
                    // completion handler shows before the done event.
                    throw ex;
                }
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // The done event is raised whether or not an error occurred.
                if (args.Error != null) MessageBox.Show("Error While Extracting Archive");

                OnExtractionDone(new System.EventArgs());

                // Removing with a new delegate works because delegates on the same target and
                // method compare equal. In console mode OnExtractionDone has already exited the
                // process before these lines.
                AceDllWrapped.AceWrap.FileOverwrite -= new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);
                AceDllWrapped.AceWrap._ExtractProg -= new AceDllWrapped.AceWrap.ExtractionProgress(AceWrap__ExtractProg);
            };

            worker.RunWorkerAsync();
        }

        private void AceWrap__ExtractProg(ProgressArgs e)
        {
            OnExtractionProgress(e);

            if (PrintConsole == true)
            {
                Console.WriteLine(" Extracting " + e.FileName + "|" + e.PercentDone);
            }
        }

        /// <summary>
        /// Relays the wrapper's overwrite args unchanged to Ace_FileExists subscribers; with none
        /// attached nothing is raised.
        /// </summary>
        private void AceWrap_FileOverwrite(AceDllWrapped.FileOverwriteArgs e)
        {
            if (Ace_FileExists != null)
                Ace_FileExists(e);
        }

        /// <summary>
        /// Extracts the entries at the given indexes with one wrapper call each and raises progress
        /// itself after each one; only overwrite events come from the wrapper.
        /// </summary>
        public void ExtractFiles(string Filepath, int[] files)
        {
            if (bOpen == false) { return; }

            AceDllWrapped.AceWrap.FileOverwrite += new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);

            String[] FilestoExtract = new String[files.Length];

            String[] FilenamestoExtract = new String[files.Length];

            // Names are resolved on the calling thread before the worker starts, so an index
            // outside the listing throws here and nothing is extracted.
            for (int i = 0; i < files.Length; i++)
            {
                FilestoExtract[i] = Filenames[files[i]];
                FilenamestoExtract[i] = ArchiveFilenames[files[i]];
            }

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (s, args) =>
            {
                try
                {

                    for (int i = 0; i < FilestoExtract.Length; i++)
                    {
                        AceDllWrapped.AceWrap.CallAceExtract(ArchiveName, FilestoExtract[i], Filepath, 0);


                        // The percentage counts entries finished before this one: with four
                        // entries the reports read 0, 25, 50 and 75.
                        PercentageExtracted = ((float)i / FilestoExtract.Length) * 100;

                        OnExtractionProgress(new ProgressArgs(FilenamestoExtract[i], PercentageExtracted, i, FilestoExtract.Length));
                    }
                }
                catch
                {
                    // The first failure shows a message and skips the remaining entries; the
                    // completion handler still raises the done event.
                    MessageBox.Show("Error While Extracting Archive");
                }

            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                OnExtractionDone(new System.EventArgs());

                AceDllWrapped.AceWrap.FileOverwrite -= new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same flow as the index overload but takes entry names directly.
        /// </summary>
        public void ExtractFiles(string Filepath, string[] FilestoExtract)
        {
            if (bOpen == false) { return; }

            AceDllWrapped.AceWrap.FileOverwrite += new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (s, args) =>
            {
                try
                {
                    for (int i = 0; i < FilestoExtract.Length; i++)
                    {
                        // Names are trimmed of surrounding whitespace for extraction, while
                        // progress reports them as given.
                        AceDllWrapped.AceWrap.CallAceExtract(ArchiveName, FilestoExtract[i].Trim(), Filepath, 0);

                        PercentageExtracted = ((float)i / FilestoExtract.Length) * 100;

                        OnExtractionProgress(new ProgressArgs(FilestoExtract[i], PercentageExtracted, i, FilestoExtract.Length));
                    }
                }
                catch
                {
                    MessageBox.Show("Error While Extracting Archive");
                }

            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                OnExtractionDone(new System.EventArgs());
                AceDllWrapped.AceWrap.FileOverwrite -= new AceDllWrapped.AceWrap.FileOverwriteHandler(AceWrap_FileOverwrite);
            };

            worker.RunWorkerAsync();
        }
    }

}
