/*
 * Presents an ACE archive to callers through one Ace instance, re-raising that instance's done,
 * progress, file-change and overwrite events as its own and copying the listing out after a
 * successful open. OpenArchive or AutoExtractArchive must run before Test, OpenFile,
 * ExtractArchive and ExtractFiles, since the instance field stays null until then. Test reads
 * ArchiveFileName, which only a successful OpenArchive sets.
 */
using System.IO;

namespace ExoticArchive
{
    public class Archive
    {
        public delegate void ExtractionDone(System.EventArgs e);
        public event ExtractionDone _ExtractionDone;

        public delegate void FileExists(AceDllWrapped.FileOverwriteArgs e);
        public event FileExists _FileExists;

        public delegate void ExtractionFileChanged(FileArgs e);
        public event ExtractionFileChanged _FileChange;

        public delegate void ExtractionProgress(ProgressArgs e);
        public event ExtractionProgress _ExtractProg;

        Ace NewAce;

        public string[] Filenames;
        public ulong[] Filesizes;

        public System.DateTime[] Time;


        public ulong UncompressedSize = 0;
        public ulong CompressedSize = 0;

        public int FileCount = 0;



        public string ArchiveFileName { get; set; }



        protected virtual void OnExtractionDone(System.EventArgs e)
        {
            if (_ExtractionDone != null)
                _ExtractionDone(e);
        }

        protected virtual void OnExtractionProgress(ProgressArgs e)
        {
            if (_ExtractProg != null)
                _ExtractProg(e);
        }

        protected virtual void OnExtractionFileChanged(FileArgs e)
        {

            if (_FileChange != null)
                _FileChange(e);


        }

        protected virtual void OnFileExists(AceDllWrapped.FileOverwriteArgs e)
        {
            if (_FileExists != null)
                _FileExists(e);
        }

        /// <summary>
        /// Tests the path stored by the last successful OpenArchive, using the current instance.
        /// </summary>
        public bool Test()
        {
            return NewAce.TestArchive(ArchiveFileName);
        }

        public Archive()
        {


        }

        /// <summary>
        /// The index refers to positions in the Filenames array copied out by OpenArchive.
        /// </summary>
        public bool OpenFile(int index)
        {
            return NewAce.OpenFile(index);
        }

        /// <summary>
        /// Uses a fresh instance with only the done handler attached and returns true before
        /// extraction finishes. That instance holds no listing, so ExtractArchive and ExtractFiles
        /// on it return without extracting until OpenArchive runs.
        /// </summary>
        public bool AutoExtractArchive(string filename, string Filepath)
        {
            NewAce = new Ace();

            NewAce.Ace_ExtractionDone += new Ace.ExtractionDone(NewAce_ExtractDone);

            NewAce.AutoExtractArchive(filename, Filepath);

            return true;
        }

        /// <summary>
        /// Each call that opens an archive replaces the Ace instance, so handlers stay attached to
        /// the old one; a call that fails keeps the instance that the public arrays describe.
        /// </summary>
        public bool OpenArchive(string filename)
        {
            // Keeps the current instance, or a fresh one when none exists, so each failure path
            // can put it back.
            Ace OpenedAce = NewAce ?? new Ace();
            NewAce = new Ace();

            // The archive is tested before any handler is attached or ArchiveFileName is set.
            if (NewAce.TestArchive(filename))
            {
                ArchiveFileName = filename;

                NewAce.Ace_ExtractionDone += new Ace.ExtractionDone(NewAce_ExtractDone);

                NewAce.Ace_FileChange += new Ace.ExtractionFileChanged(NewAce_ExtractChange);

                NewAce.Ace_ExtractProg += new Ace.ExtractionProgress(NewAce_ExtractProg);

                NewAce.Ace_FileExists += new Ace.FileExists(NewAce_FileExists);

                if (NewAce.OpenArchive(filename, Path.GetTempPath() + "lorvadexExotic\\"))
                {
                    // An archive that lists no entries counts as a failure, leaving the public
                    // arrays describing the previous archive.
                    if (NewAce.FileCount == 0) { NewAce = OpenedAce; return false; }

                    // The array references are shared with the Ace instance rather than copied.
                    Filenames = NewAce.Filenames;
                    Filesizes = NewAce.Filesizes;
                    Time = NewAce.DateModified;

                    UncompressedSize = NewAce.UncompressedSize;
                    CompressedSize = NewAce.CompressedSize;
                    FileCount = NewAce.FileCount;

                    return true;
                }

                NewAce = OpenedAce;
                return false;
            }


            NewAce = OpenedAce;
            return false;
        }

        void NewAce_FileExists(AceDllWrapped.FileOverwriteArgs e)
        {
            OnFileExists(e);
        }

        public void ExtractArchive(string Path)
        {
            NewAce.ExtractArchive(Path);
        }

        public void ExtractFiles(string Path, int[] files)
        {
            NewAce.ExtractFiles(Path, files);
        }

        void NewAce_ExtractChange(FileArgs e)
        {
            OnExtractionFileChanged(e);
        }

        void NewAce_ExtractDone(System.EventArgs e)
        {
            OnExtractionDone(e);
        }

        void NewAce_ExtractProg(ProgressArgs e)
        {
            OnExtractionProgress(e);
        }
    }
}
