/*
 * Fills a caller's list with the health-check mailbox addresses stored as a multi-string registry
 * value under HKEY_LOCAL_MACHINE. The list is always cleared first. A missing key, a missing value
 * or a value of any other kind leaves the list empty without an error, while registry access
 * exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;
using Microsoft.Win32;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Loads mailbox addresses that may be used by Exchange 2013 to verify the availability of the local system. 
    /// </summary>
    internal sealed class ExchangeHealthCheckMailboxAddressLoader
    {
        private const string REGISTRY_KEY_64BIT_FROM_VIEW = @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes";
        private const string REGISTRY_KEY_32BIT_FROM_VIEW = @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";
        private const string REGISTRY_VALUE_ADDRESSES     = "Addresses";

        public static void Load(List<string> addresses)
        {
            addresses.Clear();

            // On 64-bit Windows, a 64-bit process reads the Wow6432Node path directly, which is
            // where the 32-bit registry view keeps the key, so processes of either bitness read
            // the same data.
            bool is64bitProcess = IntPtr.Size >= 8;
            string registryKey32From64ViewName = is64bitProcess ? REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;

            using (RegistryKey currentRegistryKey = Registry.LocalMachine.OpenSubKey(registryKey32From64ViewName, false))
            {
                if (currentRegistryKey != null)
                {
                    object valueObject = currentRegistryKey.GetValue(REGISTRY_VALUE_ADDRESSES);

                    if ((valueObject != null) && (currentRegistryKey.GetValueKind(REGISTRY_VALUE_ADDRESSES) == RegistryValueKind.MultiString))
                    {
                        addresses.AddRange((string[])valueObject);
                    }
                }
            }           
        }
    }
}
