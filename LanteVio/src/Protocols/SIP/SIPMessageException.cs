/*
 * An application exception type for SIP message errors that carries no extra data.
 */
using System;

namespace LanteVio.Protocols.SIP
{
    public class SIPMessageException : System.ApplicationException
    {
        public SIPMessageException()
        {
        }
    }

}
