/*
 * Runs a test repeatedly on a background thread until it is stopped or ShouldGoOn returns false.
 * Each pass is logged, and so are the start time, the run count, the stop time and the total
 * duration. A derived class supplies Run and may override InitTest and ShouldGoOn. Start and Stop
 * lock the instance, so at most one thread runs at a time.
 */
using System;
using System.Threading;
using System.Xml.Serialization;

namespace LanteVio.Utils
{
    public abstract class TestRunner
    {
        protected Logger _Logger;
        private Thread _Thread;
        private bool _ShouldRun;

        public TestRunner(Logger logger)
        {
            _Logger = logger;
        }

        protected abstract void Run();

        protected virtual void InitTest() { }

        protected virtual bool ShouldGoOn()
        {
            return true;
        }

        private void ThreadProc()
        {
            int runs = 0;
            // Clears the logger and calls InitTest once per thread start, before the first run.
            _Logger.Clear();
            _Logger.LogMessage("init");
            InitTest();

            DateTime start = DateTime.Now;
            _Logger.SetValue("start", start.ToString());

            while (_ShouldRun)
            {
                try
                {
                    // An exception from ShouldGoOn is logged and the loop still performs the run.
                    // Only a false return ends the loop.
                    if (!ShouldGoOn())
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    _Logger.LogException(ex);
                }
                _Logger.LogMessage("start run");
                try
                {
                    // Exceptions from Run are logged and counted as a finished run, so one failing
                    // pass does not stop the loop.
                    Run();
                }
                catch (Exception ex)
                {
                    _Logger.LogException(ex);
                }
                _Logger.LogMessage("ended run");
                runs++;
                _Logger.SetValue("runs", runs.ToString());
            }
            _Logger.LogMessage("stopped");
            DateTime end = DateTime.Now;
            _Logger.SetValue("stop", DateTime.Now.ToString());
            _Logger.SetValue("time", (end-start).ToString());
        }

        public void Start()
        {
            // Because CheckThread first clears a thread that has already ended, Start can relaunch
            // a runner that stopped by itself.
            lock (this)
            {
                CheckThread();
                if (_Thread == null)
                {
                    _ShouldRun = true;
                    _Thread = new Thread(ThreadProc);
                    _Thread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                CheckThread();
                if (_Thread != null)
                {
                    _ShouldRun = false;
                    // Waits for the current run to finish; _ShouldRun is only checked between
                    // runs.
                    _Thread.Join();
                    _Thread = null;
                }
            }
        }

        private void CheckThread()
        {
            lock (this)
            {
                if (_Thread != null && !_Thread.IsAlive)
                {
                    _Thread = null;
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                CheckThread();
                return _Thread != null;
            }
        }
    }
}
