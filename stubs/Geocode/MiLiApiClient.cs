// Stand-in for the cloud geocoding service's client types (MapInfo.MiPro.MiLiApiClient): the real
// client and its sign-in cannot be had, so these carry only what the add-in reads.
using System;
using System.Net;

namespace MapInfo.MiPro.MiLiApiClient
{
    /// <summary>
    /// Addresses of the cloud service. The stand-in service runs in-process, so its base address
    /// points at this machine and nothing is sent over the network.
    /// </summary>
    public static class CommerceCloudApiUris
    {
        public static Uri BaseUri { get; } = new Uri("https://localhost/");
    }

    /// <summary>
    /// A credential that carries the sign-in token; the token may be absent, since sign-in is not
    /// rebuilt.
    /// </summary>
    public class LiApiTokenNetworkCredential : NetworkCredential
    {
        public LiApiTokenNetworkCredential(string token)
            : base("LiApiToken", token)
        {
        }
    }

    /// <summary>
    /// Raised by the cloud client when the service refuses a call.
    /// </summary>
    public class CommerceCloudException : Exception
    {
        public CommerceCloudException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Tells an add-in that the host's sign-in state changed.
    /// </summary>
    public class LiApiCredentialsEventArgs : EventArgs
    {
        public enum LiApiEventType
        {
            SignedIn,
            SignedOut,
            TokenExpired
        }

        public LiApiCredentialsEventArgs(LiApiEventType eventType)
        {
            EventType = eventType;
        }

        public LiApiEventType EventType { get; private set; }
    }
}
