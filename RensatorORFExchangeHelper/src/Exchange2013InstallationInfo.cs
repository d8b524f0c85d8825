/*
 * Works out which Exchange 2013-style transport roles are present by checking whether three role
 * keys under HKLM\SOFTWARE\Microsoft\ExchangeServer\v15 exist, and folds them into one
 * installation type. No values inside the keys are read. Application calls it once, during
 * Initialize.
 */
using Microsoft.Win32;
using Rensator.ORF.TransportAgents;

namespace Rensator.ORF.ExchangeHelper
{
    internal sealed class Exchange2013InstallationInfo
    {
        public static Exchange2013InstallationType GetInstallationType()
        {
            bool installedFrontEndTransportRole = false;
            bool installedHubTransportRole = false;
            bool installedEdgeTransportRole = false;

            // Each key is opened read-only and closed at once; only whether it exists counts.
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole", false))
            {
                if (reg != null)
                {
                    installedFrontEndTransportRole = true;
                }
            }

            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false))
            {
                if (reg != null)
                {
                    installedHubTransportRole = true;
                }
            }

            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", false))
            {
                if (reg != null)
                {
                    installedEdgeTransportRole = true;
                }
            }

            // Front-end plus hub gives Hybrid, front-end alone gives ClientAccess, and hub alone
            // gives Mailbox. The edge key is consulted only when neither of the first two keys
            // exists. With no key at all the result is None, which callers treat as Exchange 2010
            // or earlier.
            if (installedFrontEndTransportRole && installedHubTransportRole)
            {
                return Exchange2013InstallationType.Hybrid;
            }
            else if (installedFrontEndTransportRole && !installedHubTransportRole)
            {
                return Exchange2013InstallationType.ClientAccessServerRole;
            }
            else if (!installedFrontEndTransportRole && installedHubTransportRole)
            {
                return Exchange2013InstallationType.MailboxServerRole;
            }
            else if (installedEdgeTransportRole)
            {
                return Exchange2013InstallationType.EdgeTransportServerRole;
            }

            return Exchange2013InstallationType.None;
        }
    }
}
