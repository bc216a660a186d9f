/*
 * Application exception whose message becomes an empty string when given null.
 */
using System;

namespace LanteVio.AjaxServer.Ajax
{
    public class AjaxException : ApplicationException
    {
        public AjaxException(string message)
            : base(message ?? string.Empty)
        {
        }
    }
}
