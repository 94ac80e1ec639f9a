namespace ExoticArchive
{
    /// <summary>
    /// Progress payload raised after each entry of a selective extraction, where FileIndex is
    /// zero-based and TotalFiles is the number of entries selected, and as each entry of a full
    /// extraction goes, where TotalFiles is 0.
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
