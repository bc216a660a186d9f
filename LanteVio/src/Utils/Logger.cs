/*
 * Keeps an in-memory log of timestamped entries and a table of named values. The log can be capped
 * in size and mirrored to a text file. Log is the single path for new entries: it queues the
 * entry, drops the oldest when the cap is exceeded, raises EntryAdded and then EntryRemoved for
 * any dropped entry, and appends the line to the file. _Entries and _Values are each guarded by a
 * lock on the collection itself, and the Entries and Values getters return copies that callers can
 * enumerate without the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanteVio.Utils
{
    public class Logger
    {
        // Types
        public enum LogType
        {
            Trace,
            Message,
            Status,
            Error,
            Info,
            Exception
        }

        public class LogEntry
        {
            public DateTime TimeStamp
            {
                get;
                set;
            }

            public LogType Type
            {
                get;
                set;
            }

            public string Message
            {
                get;
                set;
            }

            public override string ToString()
            {
                // Gives lines like "Error(<short date> <long time>): text", with date and time in
                // the current culture.
                return string.Format("{0}({1} {2}): {3}", Type, TimeStamp.ToShortDateString(), TimeStamp.ToLongTimeString(), Message);
            }
        }


        // Delegates
        public delegate void LogEventDelegate(LogEntry entry);

        // Events
        public event LogEventDelegate EntryAdded;
        public event LogEventDelegate EntryRemoved;

        // Fields
        private Queue<LogEntry> _Entries;
        private Dictionary<string, string> _Values;
        /// <summary>
        /// -1, as set by the parameterless constructor, means no cap. With a cap of 0, each entry
        /// is dropped right after being added, so EntryAdded and EntryRemoved fire for the same
        /// entry.
        /// </summary>
        private int _MaxEntries;
        /// <summary>
        /// A null or empty name turns off file output.
        /// </summary>
        private string _LogFile;

        // Constructors
        public Logger()
            : this(-1, null)
        {

        }

        public Logger(int maxEntries, string logFile)
        {
            _LogFile = logFile;
            _MaxEntries = maxEntries;
            _Entries = new Queue<LogEntry>();
            _Values = new Dictionary<string, string>();
        }

        // Public Methods

        public void Clear()
        {
            List<LogEntry> removed;
            lock (_Entries)
            {
                // The entries are copied under the lock, and EntryRemoved fires for each one only
                // after the lock is released. Clearing the values raises no event.
                removed = new List<LogEntry>(_Entries);
                _Entries.Clear();
            }
            lock (_Values)
            {
                _Values.Clear();
            }
            foreach (LogEntry old in removed)
            {
                EntryRemoved?.Invoke(old);
            }
        }

        public void SetValue(string key, int value)
        {
            SetValue(key, value.ToString());
        }

        public void SetValue(string key, string value)
        {
            if (value == null)
                throw new Exception();
            // A null value throws. Each change is also logged as an Info entry before it is
            // stored, so it reaches the file too.
            LogInfo(key + "=" + value);
            lock (_Values)
            {
                if (_Values.ContainsKey(key))
                    _Values[key] = value;
                else
                    _Values.Add(key, value);
            }
        }

        public Dictionary<string, string> Values
        {
            get
            {
                Dictionary<string, string> ret;
                lock (_Values)
                {
                    ret = new Dictionary<string, string>(_Values);
                }
                return ret;
            }
        }

        public void Log(string message, LogType type)
        {
            LogEntry entry = new LogEntry()
            {
                Message = message,
                TimeStamp = DateTime.Now,
                Type = type
            };
            LogEntry old = null;
            lock (_Entries)
            {
                _Entries.Enqueue(entry);
                // With a cap of 2, the third call dequeues the first entry.
                if (_MaxEntries != -1 && _Entries.Count > _MaxEntries)
                    old = _Entries.Dequeue();
            }
            // Each event is read once, so a handler removed on another thread cannot leave a null
            // to call.
            EntryAdded?.Invoke(entry);
            if (old != null)
                EntryRemoved?.Invoke(old);

            // File writes are locked, so concurrent calls cannot collide on the file.
            if (!string.IsNullOrEmpty(_LogFile))
                lock (_Entries)
                    File.AppendAllText(_LogFile, entry.ToString() + Environment.NewLine);
        }

        public ICollection<LogEntry> Entries
        {
            get
            {
                ICollection<LogEntry> ret;
                lock (_Entries)
                {
                    ret = new List<LogEntry>(_Entries);
                }
                return ret;
            }
        }

        public void LogTrace(string trace)
        {
            Log(trace, LogType.Trace);
        }

        public void LogMessage(string message)
        {
            Log(message, LogType.Message);
        }

        public void LogStatus(string status)
        {
            Log(status, LogType.Status);
        }

        public void LogError(string error)
        {
            Log(error, LogType.Error);
        }

        public void LogInfo(string info)
        {
            Log(info, LogType.Info);
        }

        public void LogException(Exception ex)
        {
            // Logs the message with the stack trace on the next line. A null ex throws.
            Log(ex.Message + Environment.NewLine + ex.StackTrace, LogType.Exception);
        }
    }
}
