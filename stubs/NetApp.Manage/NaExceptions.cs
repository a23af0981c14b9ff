// Replacement of NetApp's client SDK (NetApp.Manage), written from its callers: the errors of a call.
using System;

namespace NetApp.Manage
{
    /// <summary>
    /// The filer refused the credentials.
    /// </summary>
    public class NaAuthException : Exception
    {
        public NaAuthException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The filer ran the call and answered status="failed".
    /// </summary>
    public class NaApiFailedException : Exception
    {
        public NaApiFailedException(string reason) : base(reason)
        {
        }
    }

    /// <summary>
    /// The reply could not be read as an ONTAP API answer.
    /// </summary>
    public class NaProtocolException : Exception
    {
        public NaProtocolException(string message) : base(message)
        {
        }
    }
}
