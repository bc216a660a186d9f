/*
 * A file input whose change event sends the chosen file to the server as a single string. That
 * string is split into a file name and bytes before UploadComplete is raised.
 */
using System;

namespace LanteVio.AjaxServer.Html
{
    public class Upload : StyleElement
    {
        private event OnEvent _Uploaded;
        public delegate void OnUpload(string fileName, byte[] data);
        public event OnUpload UploadComplete;

        public Upload()
        {
            SetAttribute("type", "file");
            _Uploaded += Upload__Uploaded;
            SetUploadEvent("onchange", _Uploaded);
        }

        public override string GetElementName()
        {
            return "input";
        }

        private void Upload__Uploaded(string value)
        {
            if (UploadComplete != null)
            {
                // The expected value is the file name, a bar, then a data URL; for
                // a.txt|data:text/plain;base64,... the name is a.txt.
                int index = value.IndexOf("|");
                if (index != -1)
                {
                    string fileName = value.Substring(0, index);
                    string data = value.Substring(index + 1);
                    string prefix = "base64,";
                    int prefixIndex = data.IndexOf(prefix);
                    // A value with no bar or no base64, marker is dropped without raising the
                    // event.
                    if (prefixIndex != -1)
                    {
                        string base64data = data.Substring(prefixIndex + prefix.Length);
                        byte[] uploadData = null;
                        // Invalid Base64 is swallowed and leaves uploadData null, so bad input is
                        // ignored rather than thrown.
                        try
                        {
                            uploadData = Convert.FromBase64String(base64data);
                        }
                        catch (FormatException)
                        {
                        }
                        if (uploadData != null)
                            UploadComplete(fileName, uploadData);
                    }
                }
            }
        }
    }
}
