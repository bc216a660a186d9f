using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace sipwin
{
    public class CgiAccess
    {
        /// <summary>
        /// Request timeout in milliseconds, set to 10000 by both constructors and applied in
        /// CallCgi.
        /// </summary>
        int Timeout { get; set; }

        public CgiAccess(Settings settings)
        {
            this.Timeout = 10000;

            _Host = settings.HostName;
            _Port = settings.GetHttpPort();
            _UserName = settings.UserName;
            _Password = settings.Password;
        }

        public CgiAccess(string host,string userName, string password, int port)
        {
            this.Timeout = 10000;

            _Host = host;
            _Port = port;
            _UserName = userName;
            _Password = password;
        }

        private string CallCgi(string path)
        {
            WebRequest request = WebRequest.Create("http://" + _Host + ":" + _Port + "/" + path);
            // The header is added by hand, so credentials go with the first request instead of
            // after an authentication challenge.
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_UserName + ":" + _Password)));

            Console.WriteLine("sent " + path);

            request.Timeout = this.Timeout;
            // The response is closed so that its connection is freed for the next request.
            using (WebResponse response = request.GetResponse())
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());
                return reader.ReadToEnd();
            }
        }

        private string CallUserCgi(string path)
        {
            return CallCgi("user/" + path);
        }

        public string GetId()
        {
            return CallCgi("id_get.cgi");
        }

        public string GetIp()
        {
            // Newlines are stripped so the address can be used as it is.
            return CallCgi("ip_get.cgi").Replace("\n", "");
        }

        public void GetDevices()
        {

        }

        /// <summary>
        /// Copies the whole body into memory and rewinds it, so the returned stream stays readable
        /// after the response is closed; the caller owns it.
        /// </summary>
        public Stream GetFile(Uri uri)
        {
            WebRequest request = WebRequest.Create(uri);
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_UserName + ":" + _Password)));

            using (WebResponse response = request.GetResponse())
            {
                MemoryStream stream = new MemoryStream();
                response.GetResponseStream().CopyTo(stream);
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// The path is relative to the host root and gets no user/ prefix.
        /// </summary>
        public Stream GetFile(string path)
        {
            return GetFile(new Uri("http://" + _Host + ":" + _Port + "/" + path));
        }

        public List<CallLog> CallLogList()
        {
            List<CallLog> toRet = new List<CallLog>();

            string response = CallUserCgi("call_log_list.cgi");
            // Lines that FromLine cannot parse, such as a trailing empty line, are skipped.
            string[] lines = response.Split('\n');
            foreach (string item in lines)
            {

                CallLog log = CallLog.FromLine(item);
                if (log != null)
                    toRet.Add(log);
            }

            return toRet;
        }

        public void CallLogDeleteAll()
        {
            CallUserCgi("call_log_del_all.cgi");
        }

        public void CallLogDelete(int id)
        {
            CallUserCgi("call_log_del.cgi?id=" + id);
        }

        public void CallLogUpdate(int id, string state)
        {
            CallUserCgi("call_log_update.cgi?id=" + id + "&status=" + state);
        }

        public void CallLogUpdate(int id, bool viewed)
        {
            // true sends status VIEWED, false sends OK.
            CallLogUpdate(id, viewed ? "VIEWED" : "OK");
        }

        public void TriggerOpen()
        {
            // Failures are only logged, so callers cannot tell whether the trigger reached the
            // device.
            try
            {
                CallUserCgi("trigger_open.cgi");
            }
            catch (Exception inside)
            {
                Console.WriteLine(inside.Message);
            }
        }

        public void TriggerS()
        {
            try
            {
                CallUserCgi("trigger_s.cgi");
            }
            catch (Exception inside)
            {
                Console.WriteLine(inside.Message);
            }
        }

        public void TriggerConcierge()
        {
            try
            {
                CallUserCgi("trigger_concierge.cgi");
            }
            catch (Exception inside)
            {
                Console.WriteLine(inside.Message);
            }
        }

        public void TriggerLight()
        {
            try
            {
                CallUserCgi("trigger_light.cgi");
            }
            catch (Exception inside)
            {
                Console.WriteLine(inside.Message);
            }
        }

        public List<int> CameraList()
        {
            List<int> toRet = new List<int>();

            string response = CallUserCgi("camera_list.cgi");
            string[] lines = response.Split('\n');

            foreach (var item in lines)
            {
                string[] parts = item.Split('|');

                if (parts.Length < 2)
                    continue;

                // Example: "has_camera2|1" adds 2 and "has_camera3|0" is skipped. A suffix that is
                // not a number makes int.Parse throw out of this method.
                if (parts[0].StartsWith("has_camera") && parts[1] == "1")
                {
                    toRet.Add(int.Parse(parts[0].Replace("has_camera", "")));
                }
            }

            return toRet;
        }

        string _Host;
        string _UserName;
        string _Password;
        int _Port;
    }
}
