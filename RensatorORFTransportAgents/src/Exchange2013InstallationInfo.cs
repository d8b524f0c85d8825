namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Detects Exchange 2013 roles from the presence of registry keys under the v15 tree. Key
    /// values are never read, and the keys are opened read-only.
    /// </summary>
    internal sealed class Exchange2013InstallationInfo
    {
        /// <summary>
        /// Returns the type of Exchange server role installation. This function examines the registry.
        /// Installation types returned are:
        ///   - The server has a Client Access role installed
        ///   - The server has a Mailbox role installed
        ///   - The server has a Client Access/Mailbox combination role installed
        ///   - The server has a Edge Transport role installed
        ///   - The has no recognised Exchange 2013 server roles installed. This may happen if the server is a pre-Exchange2013 server
        ///     or is not an Exchange server.
        /// </summary>
        /// <returns>An Exchange2013InstallationType value that advises what Exchange 2013 server role(s) are installed.
        /// Note: This might return "None" if Exchange 2013 server roles are not installed.</returns>
        public static Exchange2013InstallationType GetInstallationType()
        {
            bool clientAccessServerRole = false;
            bool mailboxServerRole = false;
            bool edgeTransportServerRole = false;

            // Examine registy for information on server role installations.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole", false)) {
                // OpenSubKey returns null for a missing key, which means the role is absent.
                // Access failures throw and reach the caller.
                if (key != null) {
                    clientAccessServerRole = true;
                }
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false)) {
                if (key != null) {
                    mailboxServerRole = true;
                }
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", false)) {
                if (key != null) {
                    edgeTransportServerRole = true;
                }
            }

            // The order of these tests matters. Edge Transport is reported only when neither the
            // Client Access key nor the Mailbox key exists. Example: FrontendTransportRole plus
            // HubTransportRole gives Hybrid whether or not EdgeTransportRole exists.
            // FrontendTransportRole plus EdgeTransportRole gives ClientAccessServerRole.
            if (clientAccessServerRole && mailboxServerRole) {
                // Both the Client Access and the Mailbox server roles are installed.
                return Exchange2013InstallationType.Hybrid;
            }

            if (clientAccessServerRole && !mailboxServerRole) {
                // Only the Client Access server role is installed.
                return Exchange2013InstallationType.ClientAccessServerRole;
            }

            if (!clientAccessServerRole && mailboxServerRole) {
                // Only the Mailbox server role is installed.
                return Exchange2013InstallationType.MailboxServerRole;
            }

            if (edgeTransportServerRole) {
                // The Edge Transport server role is installed.
                return Exchange2013InstallationType.EdgeTransportServerRole;
            }

            // Default return type.
            return Exchange2013InstallationType.None;
        }
    }
}
