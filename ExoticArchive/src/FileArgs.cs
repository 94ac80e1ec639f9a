/*
 * Event payload carrying a file name and percentage, both read-only after construction, plus a
 * Cancel flag a handler may set; in console mode Ace prints NewFile and PercentDone when it is
 * raised.
 */
namespace ExoticArchive
{
    public class FileArgs : System.EventArgs
    {

        private float Percent;
        private string Filename;
        private bool bCancel;

        public FileArgs(float _percent, string _filename)
        {
            Percent = _percent;
            Filename = _filename;
        }

        public bool Cancel
        {
            get
            {
                return bCancel;
            }

            set
            {
                bCancel = value;
            }
        }

        public float PercentDone
        {
            get
            {
                return Percent;
            }
        }

        public string NewFile
        {
            get
            {
                return Filename;
            }
        }
    }

}
