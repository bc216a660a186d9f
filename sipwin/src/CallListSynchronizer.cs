/*
 * Keeps a local copy of the device's call log in step with the device on a background thread, and
 * sends local delete and viewed requests back to it. Each pass first sends the delete or viewed
 * requests flagged on the tracked CallLog objects. It then fetches the full list, rewrites the
 * media URL ports and sorts the fetched entries into added, changed and removed sets against the
 * tracked list. The tracked list is a local of the worker thread; other threads reach it only by
 * flagging a CallLog, which sets the shared event and wakes the loop early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;

namespace sipwin
{
    public class CallListSynchronizer : IDisposable
    {
        /// <summary>
        /// Each event is raised with a non-empty list of entries.
        /// </summary>
        public delegate void OnLog(List<CallLog> items);

        Thread _Thread;
        /// <summary>
        /// Auto-reset: any number of Set calls made while a pass runs leave one pending signal, so
        /// the next wait returns at once and all flags are handled in one pass.
        /// </summary>
        AutoResetEvent _Event;
        /// <summary>
        /// Cleared by Dispose; the loop checks it only at the top of each pass.
        /// </summary>
        bool _ShouldRun = true;

        public event OnLog OnAdded;
        public event OnLog OnRemoved;
        public event OnLog OnChanged;

        public CallListSynchronizer(Settings settings)
        {
            _Event = new AutoResetEvent(false);

            CgiAccess cgi = new CgiAccess(settings);

            _Thread = new Thread(() =>
                {
                    // Entries reported so far, matched by ID. The list lasts across passes and
                    // holds the objects whose flags the UI sets.
                    List<CallLog> origReceived = new List<CallLog>();

                    while (_ShouldRun)
                    {
                        try
                        {
                            // Delete-all is used only when every tracked entry is marked for
                            // deletion; the Count check matters because TrueForAll is true for an
                            // empty list. In this branch the DoSetViewed flags are not read.
                            if (origReceived.Count > 0 && DoDeleteAll(origReceived))
                            {
                                Console.WriteLine("delete all");
                                cgi.CallLogDeleteAll();
                            }
                            else
                            {
                                foreach (CallLog call in origReceived)
                                {
                                    // DoDelete and DoSetViewed clear their flag as they are read,
                                    // so each flag yields at most one request.
                                    if (call.DoDelete)
                                    {
                                        Console.WriteLine("delete one");
                                        cgi.CallLogDelete(call.ID);
                                    }
                                    if (call.DoSetViewed)
                                        cgi.CallLogUpdate(call.ID, true);
                                }
                            }

                            // A failure here or in the requests above ends the pass in the catch
                            // below, and the tracked list keeps whatever state it had reached.
                            List<CallLog> items = cgi.CallLogList();

                            List<CallLog> added = new List<CallLog>();
                            List<CallLog> removed = new List<CallLog>();
                            List<CallLog> changed = new List<CallLog>();

                            foreach (CallLog log in items)
                            {
                                // The URL as sent by the device is kept, because the preview path
                                // below is cut from it and not from the port-rewritten copy.
                                string orig = log.ImageUrl;

                                Uri imageUri = null;
                                // A relative or malformed URL leaves imageUri null and the string
                                // unchanged; otherwise only the port is replaced with the
                                // configured HTTP port.
                                Uri.TryCreate(log.ImageUrl, UriKind.Absolute, out imageUri);
                                if (imageUri != null)
                                {
                                    UriBuilder builder = new UriBuilder(imageUri);
                                    builder.Port = settings.GetHttpPort();
                                    log.ImageUrl = builder.ToString();
                                }

                                Uri videoUri = null;
                                Uri.TryCreate(log.VideoUrl, UriKind.Absolute, out videoUri);
                                if (videoUri != null)
                                {
                                    UriBuilder builder = new UriBuilder(videoUri);
                                    builder.Port = settings.GetHttpPort();
                                    log.VideoUrl = builder.ToString();
                                }

                                // Both this entry and the tracked one carry rewritten URLs, so the
                                // comparison below is like for like.
                                CallLog orgCall = origReceived.Find(obj => obj.ID == log.ID);

                                if (orgCall == null)
                                {
                                    origReceived.Add(log);
                                    try
                                    {
                                        int index = orig.IndexOf(settings.HostName);
                                        if (index != -1)
                                        {
                                            string sub = orig.Substring(index + settings.HostName.Length + 1);
                                            log.Preview = Image.FromStream(cgi.GetFile(sub));
                                        }
                                    }
                                    catch { }

                                    added.Add(log);
                                    // Flagging a tracked entry wakes the worker, so the request
                                    // goes out without waiting the full 10 seconds.
                                    log.OnUpdate += delegate
                                    {
                                        _Event.Set();
                                    };
                                }
                                else if (log.State != orgCall.State
                                    || log.VideoUrl != orgCall.VideoUrl
                                    || log.ImageUrl != orgCall.ImageUrl)
                                {
                                    // The new object replaces the old one, so later flags must be
                                    // set on the instance passed to OnChanged.
                                    origReceived.Remove(orgCall);
                                    origReceived.Add(log);
                                    log.OnUpdate += delegate
                                    {
                                        _Event.Set();
                                    };

                                    changed.Add(log);
                                }
                            }

                            foreach (CallLog log in origReceived)
                            {
                                // Entries the device no longer reports are collected here and
                                // removed in the next loop, because origReceived is being
                                // enumerated.
                                CallLog current = items.Find(obj => obj.ID == log.ID);

                                if (current == null)
                                {
                                    removed.Add(log);
                                }
                            }

                            foreach (CallLog item in removed)
                            {
                                origReceived.Remove(item);
                            }

                            // Handlers run on this worker thread, so UI code must marshal to its
                            // own thread.
                            if (added.Count > 0 && OnAdded != null)
                                OnAdded(added);

                            if (removed.Count > 0 && OnRemoved != null)
                                OnRemoved(removed);

                            if (changed.Count > 0 && OnChanged != null)
                                OnChanged(changed);
                        }
                        catch (Exception inside)
                        {
                            Console.WriteLine(inside.Message);
                            Console.WriteLine(inside.StackTrace);
                        }
                        
                        // Waits up to 10 seconds, less if an entry is flagged or Dispose runs,
                        // then pauses 100 ms before the next pass.
                        _Event.WaitOne(new TimeSpan(0,0,10));
                        Thread.Sleep(100);
                    }
                });
            _Thread.Name = "CallListSynchronizer";
            _Thread.Start();
        }

        /// <summary>
        /// True when every entry has a pending delete, and also for an empty list. It reads
        /// DeletePending so the flags are not consumed.
        /// </summary>
        public static bool DoDeleteAll(List<CallLog> calls)
        {
            return calls.TrueForAll(obj => obj.DeletePending);
        }

        #region IDisposable Members

        /// <summary>
        /// Wakes the worker from its wait and blocks until the current pass ends, which can include
        /// several HTTP requests of up to 10 seconds each.
        /// </summary>
        public void Dispose()
        {
            _ShouldRun = false;
            _Event.Set();
            _Thread.Join();
        }

        #endregion
    }
}
