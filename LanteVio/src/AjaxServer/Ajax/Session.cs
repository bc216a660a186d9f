/*
 * Keeps each client's server-side state between calls: the current page, access and traffic
 * counters, pending alerts, named user data and registered file downloads. A download is stored as
 * a callback under a fresh GUID. Registering one sets OpenUrl to a download link that carries the
 * session ID and that GUID, so ID must be set before AddFileInfo is called.
 */
using System;
using System.Net;
using LanteVio.AjaxServer.Html;
using System.IO;
using System.Collections.Generic;

namespace LanteVio.AjaxServer.Ajax
{
    public class Session
    {
        public class FileDownloadInfo
        {
            public Stream Stream { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }
            public bool Attachement { get; set; }
        }

        /// <summary>
        /// A callback that produces the file only when it is requested, returning its stream along
        /// with how it should be served.
        /// </summary>
        public delegate FileDownloadInfo GetFile();

        public Session()
        {
        }

        public string ID { get; set; }
        public Page CurrentPage { get; set; }
        public DateTime LastAccess { get; set; }
        public bool ShouldReset { get; set; }
        public string OpenUrl { get; set; }
        public int CallCount { get; set; }
        public long BytesRecieved { get; set; }
        public long BytesSent { get; set; }
        public int RefreshTime { get; set; }
        public IPEndPoint RemoteEndPoint { get; set; }

        private List<string> _Alerts = new List<string>();
        public IEnumerable<string> Alerts { get { return _Alerts; } }

        private Dictionary<string, object> _UserData = new Dictionary<string, object>();
        public void SetUserData(string name, object data)
        {
            // Uses indexer assignment, so a repeated name overwrites the earlier value instead of
            // throwing.
            _UserData[name] = data;
        }

        public object GetUserData(string name, object defaultValue)
        {
            object result;
            return _UserData.TryGetValue(name, out result) ? result : defaultValue;
        }

        public void ResetAlerts()
        {
            _Alerts.Clear();
        }

        public void AddAlert(string message)
        {
            _Alerts.Add(message);
        }

        private Dictionary<string, GetFile> _Files = new Dictionary<string, GetFile>();
        public GetFile GetFileInfo(string fileId)
        {
            GetFile result;
            // An unknown ID gives null rather than throwing.
            return _Files.TryGetValue(fileId, out result) ? result : null;
        }

        public void AddFileInfo(GetFile getFile)
        {
            string id = Guid.NewGuid().ToString();
            _Files.Add(id, getFile);
            OpenUrl = "download?id=" + ID + "&file=" + id;
        }
    }
}
