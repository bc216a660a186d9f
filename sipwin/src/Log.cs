/*
 * Sends each log message, prefixed with the local time and ended with a newline, to one
 * replaceable handler.
 */
using System;

namespace sipwin
{
    public static class Log
    {
        public delegate void OnMessageDelegate(string message);
        private static OnMessageDelegate _OnMessage = null;

        public static void SetHandler(OnMessageDelegate onMessage)
        {
            _OnMessage = onMessage;
        }

        public static void Message(string message)
        {
            // Without a handler set, messages are silently dropped.
            if (_OnMessage != null)
                _OnMessage(DateTime.Now.ToLongTimeString() + ": " + message + Environment.NewLine);
        }
    }
}
