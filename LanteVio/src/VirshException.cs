/*
 * Carries the error text from a failed virsh call.
 */
using System;

namespace LanteVio
{
    public class VirshException : System.ApplicationException
    {
        public VirshException(string message) : base(message)
        {
        }
    }
}
