namespace ExoticArchive
{
    /// <summary>
    /// Progress payload raised after each entry of a selective extraction; FileIndex is zero-based
    /// and TotalFiles is the archive's entry count, not the number of entries selected.
    /// </summary>
    public class ProgressArgs : System.EventArgs
    {
        private string _FileName;

        private float Percent;
        public int FileIndex;
        public int TotalFiles;

        public ProgressArgs(string FileName, float _percent, int _FileIndex,int _TotalFiles)
        {

            _FileName = FileName;
            Percent = _percent;
            FileIndex = _FileIndex;
            TotalFiles = _TotalFiles;
        }

        public string FileName
        {
            get
            {
                return _FileName;
            }
        }

        public float PercentDone
        {
            get
            {
                return Percent;
            }
        }
    }


}
