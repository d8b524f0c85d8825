/*
 * Loads and saves a list of Exchange health monitoring mailbox addresses, stored as one
 * REG_MULTI_SZ value under HKLM. Load replaces the contents of the caller's list. Save writes the
 * whole list back and throws RegistryIOError when the key can be neither opened nor created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Rensator.ORF.ExchangeHelper
{
    public class RegistryIOError : System.Exception
    {
        public RegistryIOError(string message) : base(message)
        { }
    }

    internal sealed class ExchangeHealthCheckMailboxAddressManager
    {
        /// <summary>
        /// A 64-bit process names the Wow6432Node path directly, while a 32-bit process on 64-bit
        /// Windows is redirected there by the registry, so both bitnesses reach the same physical
        /// key.
        /// </summary>
        private const string REGISTRY_KEY_64BIT_FROM_VIEW = @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes";
        private const string REGISTRY_KEY_32BIT_FROM_VIEW = @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";
        private const string REGISTRY_VALUE_ADDRESSES = "Addresses";


        public static void Load(List<string> addresses)
        {
            addresses.Clear();

            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            bool is64BitProcess = (System.IntPtr.Size >= 8);

            string subKeyPath = is64BitProcess ? REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;

            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(subKeyPath, false))
            {
                if (reg != null)
                {
                    object val = reg.GetValue(REGISTRY_VALUE_ADDRESSES);
                    // A missing key, a missing value or a value of any other kind leaves the list
                    // empty.
                    if ((val != null) && reg.GetValueKind(REGISTRY_VALUE_ADDRESSES) == RegistryValueKind.MultiString)
                    {
                        addresses.AddRange((string[])val);
                    }
                }
            }

        }

        public static void Save(List<string> addresses)
        {
            bool is64BitProcess = (System.IntPtr.Size >= 8);

            string subKeyPath = is64BitProcess ? REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
            // RegistryIOError is raised only when both the open and the create return null;
            // exceptions thrown by these registry calls propagate to the caller.
            if (reg == null)
            {
                // Attempt to create the registry key
                reg = Registry.LocalMachine.CreateSubKey(subKeyPath);
            }

            if (reg != null)
            {
                // An empty list writes an empty multi-string, so a later Load returns an empty
                // list.
                reg.SetValue(REGISTRY_VALUE_ADDRESSES, addresses.ToArray(), RegistryValueKind.MultiString);
                reg.Close();
            }
            else
            {
                throw new RegistryIOError("Updating the Exchange Health Monitoring mailbox email addresses has failed due to a registry write error. Please make sure to run this program as an administrator.");
            }

        }
    }
}
