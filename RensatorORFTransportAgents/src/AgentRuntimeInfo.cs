/*
 * Detects the Exchange environment the agents run in, once per process, and answers whether an
 * address belongs to an Exchange health probe. The private constructor runs the detection steps in
 * order: first the installation type, then the host service and the health-check mailbox
 * addresses, but only when the installation type is known and not None. Each step catches its own
 * failure, reports it through ErrorReporter.ReportHardInitializationError and leaves its
 * availability flag false. Consumers must therefore check the matching Is/Are...Available flag
 * before trusting a value. The agent factories and agents share the single Instance.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Permissions;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;
using Microsoft.Win32;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class AgentRuntimeInfo
    {
        /// <summary>
        /// Volatile so that a thread seeing a non-null reference in the unlocked check of Instance
        /// also sees a fully constructed object.
        /// </summary>
        private static volatile AgentRuntimeInfo instance;
        private static readonly object syncRoot = new Object();

        // The addresses below are used by Exchange 2013 to probe different modules in Exchange 
        // to determine its availability.
        private static string[] KNOWN_EXCHANGE_PROBE_ADDRESSES = new string[]
        {
            "inboundproxy@contoso.com",
            "inboundproxy@inboundproxy.com",
            "MailDeliveryProbe@MailDeliveryProbe.com"
        };

        /// <summary>
        /// Set true only after GetInstallationType succeeds; the constructor clears it again when
        /// the type is None, so after construction true implies a non-None type.
        /// </summary>
        private bool isExchange2013InstallationTypeAvailable = false;
        private Exchange2013InstallationType exchange2013InstallationType = Exchange2013InstallationType.None;

        private bool isAgentHostServiceAvailable = false;
        /// <summary>
        /// Holds FrontEndTransportService as a default even when detection failed; read it only
        /// when isAgentHostServiceAvailable is true.
        /// </summary>
        private AgentHostService agentHostService = AgentHostService.FrontEndTransportService;

        /// <summary>
        /// True once the registry load returned without error; an absent registry key still counts
        /// as loaded, with an empty list.
        /// </summary>
        private bool areExchangeHealthCheckMailboxAddressesAvailable = false;
        // Under Exchange 2013, the addresses of Exchange health check mailboxes are read from the registry,
        // and emails sent from or to such mailboxes are not passed to ORF.
        private List<string> exchangeHealthCheckMailboxAddresses = new List<string>();

        public bool IsExchange2013InstallationTypeAvailable
        {
            get { return isExchange2013InstallationTypeAvailable; }
        }

        public Exchange2013InstallationType Exchange2013InstallationType
        {
            get { return exchange2013InstallationType; }
        }

        public bool IsAgentHostServiceAvailable
        {
            get { return isAgentHostServiceAvailable;  }
        }

        internal AgentHostService AgentHostService
        {
            get { return agentHostService;  }
        }

        public bool AreExchangeHealthCheckMailboxAddressesAvailable
        {
            get { return areExchangeHealthCheckMailboxAddressesAvailable; }
        }

        /// <summary>
        /// Returns the same list the loader filled, not a copy, so changes made through it affect
        /// IsKnownHealthProbeAddress.
        /// </summary>
        public List<string> ExchangeHealthCheckMailboxAddresses
        {
            get { return exchangeHealthCheckMailboxAddresses; }
        }

        [Conditional("DEBUG")]
        private void DebugDumpRuntimeInfo()
        {
            int count = 1;

            foreach (string mailboxAddress in exchangeHealthCheckMailboxAddresses)
            {
                count++;
            }
        }

        private AgentRuntimeInfo()
        {            
            // Runs first because both later lookups are gated on the installation type and its
            // availability flag set here.
            GetInstallationType();

            if (isExchange2013InstallationTypeAvailable && (exchange2013InstallationType != Exchange2013InstallationType.None))
            {
                GetAgentHostService();
            }
            else
            {
                isExchange2013InstallationTypeAvailable = false;
            }

            if (isExchange2013InstallationTypeAvailable && (exchange2013InstallationType != Exchange2013InstallationType.None))
            {
                GetHealthCheckMailboxAddresses();
            }
            else
            {
                isExchange2013InstallationTypeAvailable = false;
            }
        }

        private void GetInstallationType()
        {
            isExchange2013InstallationTypeAvailable = false;

            try
            {
                exchange2013InstallationType = Exchange2013InstallationInfo.GetInstallationType();
                isExchange2013InstallationTypeAvailable = true;
            }
            catch (Exception ex)
            {                
                ErrorReporter.ReportHardInitializationError(EventSeverity.Error,
                    string.Format("Could not retrieve the local Exchange installation information. This may cause minor issues under Microsoft Exchange 2013 and later versions. Error {0} \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }

        private void GetAgentHostService()
        {
            isAgentHostServiceAvailable = false;

            try
            {                
                agentHostService = AgentHostServiceInfo.GetAgentHostService();
                isAgentHostServiceAvailable = true;
            }
            catch (VSUnknownHostServiceException ex)
            {
                // Names the detected file name in the report, or "(unknown)" when the exception
                // carried none.
                ErrorReporter.ReportHardInitializationError(EventSeverity.Error,
                    string.Format("Could not determine the host service for the ORF agent (unexpected host service binary \"{0}\"). This may cause minor issues under Microsoft Exchange 2013 or later versions.", 
                                string.IsNullOrEmpty(ex.DetectedServiceBinary) ? "(unknown)" : ex.DetectedServiceBinary));
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportHardInitializationError(EventSeverity.Error,
                    string.Format("Could not determine the host service the ORF agent. This may cause minor issues under Microsoft Exchange 2013 or later versions. Error {0} \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }

        private void GetHealthCheckMailboxAddresses()
        {
            areExchangeHealthCheckMailboxAddressesAvailable = false;

            try
            {
                // On failure the flag stays false, and IsKnownHealthProbeAddress then ignores
                // whatever the list holds.
                ExchangeHealthCheckMailboxAddressLoader.Load(exchangeHealthCheckMailboxAddresses);
                areExchangeHealthCheckMailboxAddressesAvailable = true;
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportHardInitializationError(EventSeverity.Error,
                    string.Format("Could not retrieve the list of known Exchange Health Monitoring mailbox email addresses from the registry. Due to this, ORF may filter and log the periodic health check emails. Error {0} \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Matches case-insensitively, first against the built-in probe addresses, then against the
        /// registry list, skipping null or empty entries. The registry list is consulted only if it
        /// loaded successfully. An address that differs only in letter case from a built-in probe
        /// address matches even if the registry could not be read. A null address matches nothing,
        /// because string.Equals with a null argument returns false.
        /// </summary>
        public bool IsKnownHealthProbeAddress(string emailAddress)
        {
            bool isKnownHealthProbeAddress = Array.FindIndex<string>(KNOWN_EXCHANGE_PROBE_ADDRESSES, delegate(string addressItem)
            {
                return addressItem.Equals(emailAddress, StringComparison.OrdinalIgnoreCase);
            }) >= 0;

            if (!isKnownHealthProbeAddress)
            {
                if (areExchangeHealthCheckMailboxAddressesAvailable)
                {
                    isKnownHealthProbeAddress = exchangeHealthCheckMailboxAddresses.FindIndex(delegate(string addressItem)
                    {
                        return (!string.IsNullOrEmpty(addressItem)) && addressItem.Equals(emailAddress, StringComparison.OrdinalIgnoreCase);
                    }) >= 0;
                }
            }

            return isKnownHealthProbeAddress;
        }

        /// <summary>
        /// Double-checked locking: the first caller builds the instance under syncRoot, and later
        /// callers skip the lock. Detection therefore runs once per process, and a failed step is
        /// never retried.
        /// </summary>
        public static AgentRuntimeInfo Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new AgentRuntimeInfo();
                        }
                    }
                }

                return instance;
            }
        }
    }
}
