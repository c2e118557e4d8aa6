// Stand-in for the host's credential manager (MapInfo.MiPro.micm): the real one cannot be had; this
// keeps credentials in memory for the process, which is all the add-in asks of it.
using System.Net;

namespace MapInfo.MiPro.micm
{
    /// <summary>
    /// One store of credentials per process. The add-in registers the sign-in token under the cloud
    /// service's base address and removes it when the sign-in state changes.
    /// </summary>
    public class CredentialManager
    {
        private CredentialManager()
        {
        }

        public static CredentialManager DefaultCredentialManager { get; } = new CredentialManager();

        /// <summary>
        /// Credentials by base address and name (Add, GetCredential, Remove), exactly what
        /// System.Net.CredentialCache offers.
        /// </summary>
        public CredentialCache Credentials { get; } = new CredentialCache();
    }
}
