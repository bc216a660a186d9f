/*
 * Holds one call-log entry parsed from a pipe-separated line of the device's list, together with
 * request flags that the UI sets and the synchronizer consumes. SetViewed and SetDeleted raise the
 * flags and fire OnUpdate, while DoDelete and DoSetViewed hand each flag out once.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace sipwin
{
    public class CallLog
    {
        public CallLog() { }

        /// <summary>
        /// Raised on the caller's thread by SetViewed and SetDeleted.
        /// </summary>
        public event OnUpdateDelegate OnUpdate;
        public int ID { get; set; }
        public int Door { get; set; }
        public DateTime Time { get; set; }
        public string ImageUrl { get; set; }
        public string VideoUrl { get; set; }
        public string State { get; set; }
        public Image Preview { get; set; }

        public bool Viewed
        {
            get
            {
                return this.State == "VIEWED";
            }
        }

        bool _DoDelete;
        /// <summary>
        /// Read-and-clear: a second read returns false until SetDeleted runs again.
        /// </summary>
        public bool DoDelete
        {
            get
            {
                bool toRet = _DoDelete;
                _DoDelete = false;
                return toRet;
            }
        }

        /// <summary>
        /// Reads the delete flag without clearing it, for the delete-all check.
        /// </summary>
        internal bool DeletePending
        {
            get
            {
                return _DoDelete;
            }
        }

        bool _DoSetViewed;
        public bool DoSetViewed
        {
            get
            {
                bool toRet = _DoSetViewed;
                _DoSetViewed = false;
                return toRet;
            }
        }

        public void SetViewed()
        {
            // An entry already in state VIEWED raises no flag and no event.
            if (!this.Viewed)
            {
                _DoSetViewed = true;
                if (OnUpdate != null)
                    OnUpdate();
            }
        }

        public void SetDeleted()
        {
            _DoDelete = true;
            if (OnUpdate != null)
                OnUpdate();
        }

        /// <summary>
        /// Expects id|door|time|image|video|state. Fields past the sixth are ignored, and a short
        /// line or an unparsable id, door or time gives null. The two patterns accept a day written
        /// as two digits or as a space and one digit. The parsed time has unspecified kind, which
        /// ToLocalTime treats as UTC.
        /// </summary>
        public static CallLog FromLine(string line)
        {
            string[] parts = line.Split('|');
            int id, door;

            DateTime time;

            if (parts.Length < 6)
                return null;

            if (int.TryParse(parts[0], out id) == false)
                return null;

            if (int.TryParse(parts[1], out door) == false)
                return null;

            if (DateTime.TryParseExact(parts[2], "ddd MMM dd HH:mm:ss UTC yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) == false &&
                DateTime.TryParseExact(parts[2], "ddd MMM  d HH:mm:ss UTC yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) == false)
                return null;

            return new CallLog { ID = id, Door = door, Time = time.ToLocalTime(), ImageUrl = parts[3], VideoUrl = parts[4], State = parts[5] };
        }

        public delegate void OnUpdateDelegate();
    }
}
