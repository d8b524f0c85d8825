/*
 * Manages the ORF transport agents on an Exchange server through a PowerShell wrapper: it
 * installs, removes, reports and reprioritizes them, and picks agent binaries and transport scopes
 * from the server role read from the registry. Initialize must run first, because it creates the
 * wrapper and caches the role that every public method branches on. Each public operation returns
 * true on success and hands back an error text, which the private helpers build from the two
 * PowerShell exception types they catch. The first failing step skips the steps after it. Install
 * and uninstall also work out, step by step, which transport service needs a restart, and
 * Uninitialize or Dispose releases the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using Microsoft.Win32;
using Rensator.ORF.TransportAgents;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// The constants give, per agent, the Exchange identity, a priority, the factory type and the
    /// binary: orftagent.dll for pre-2013 servers and orftagent15.dll for 2013-style roles.
    /// </summary>
    internal class Application : IDisposable
    {
        /// <summary>
        /// The receive agent's identity is the same in the hub, edge, front-end and Unspecified
        /// registrations; only the scope argument tells them apart.
        /// </summary>
        private const string ORF_SMTPRECEIVE_AGENT_IDENTITY = "Rensator ORF SMTP Receive Agent";
        /// <summary>
        /// Priorities 1 and 2 are what SetTopPriority applies to the receive and routing agents.
        /// </summary>
        private const int ORF_SMTPRECEIVE_AGENT_PRIORITY = 1;
        private const string ORF_SMTPRECEIVE_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory";
        private const string ORF_SMTPRECEIVE_AGENT_BINARY_NAME = "orftagent.dll";
        private const string ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013 = "orftagent15.dll";

        private const string ORF_FE_SMTPRECEIVE_AGENT_IDENTITY = "Rensator ORF SMTP Receive Agent";
        private const int ORF_FE_SMTPRECEIVE_AGENT_PRIORITY = 1;
        private const string ORF_FE_SMTPRECEIVE_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory";
        private const string ORF_FE_SMTPRECEIVE_AGENT_BINARY_NAME = "orftagent15.dll";

        private const string ORF_SMTPRECEIVEEND_AGENT_IDENTITY = "Rensator ORF Inbound Signing Agent";
        private const int ORF_SMTPRECEIVEEND_AGENT_PRIORITY = 99;
        private const string ORF_SMTPRECEIVEEND_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSSmtpReceiveEndAgentFactory";
        private const string ORF_SMTPRECEIVEEND_AGENT_BINARY_NAME = "orftagent.dll";
        private const string ORF_SMTPRECEIVEEND_AGENT_BINARY_NAME_EXCHANGE_2013 = "orftagent15.dll";

        private const string ORF_ROUTING_AGENT_IDENTITY = "Rensator ORF Routing Agent";
        private const int ORF_ROUTING_AGENT_PRIORITY = 2;
        private const string ORF_ROUTING_AGENT_FACTORY_NAME = "Rensator.ORF.TransportAgents.VSRoutingAgentFactory";
        private const string ORF_ROUTING_AGENT_BINARY_NAME = "orftagent.dll";
        private const string ORF_ROUTING_AGENT_BINARY_NAME_EXCHANGE_2013 = "orftagent15.dll";

        /// <summary>
        /// Created by Initialize and set back to null by Uninitialize or Dispose; a public call
        /// made while it is null throws NullReferenceException.
        /// </summary>
        private ExchangePowerShellInterface psInterface;
        /// <summary>
        /// Role cached by Initialize; None stands for Exchange 2010 or earlier and selects
        /// orftagent.dll with the Unspecified scope.
        /// </summary>
        private Exchange2013InstallationType exchange2013InstallationType;

        /// <summary>
        /// Merges one more service into the restart set, treating HubTransport and
        /// FrontEndTransport as flags whose union is Both. Examples: None plus HubTransport gives
        /// HubTransport; HubTransport plus FrontEndTransport gives Both; HubTransport plus
        /// HubTransport stays HubTransport; Both stays Both whatever is added; adding None returns
        /// the current value.
        /// </summary>
        private ExchangeService AddExchangeServiceToBeRestarted(ExchangeService currentService, ExchangeService newService)
        {
            ExchangeService oServices = currentService;

            // Both absorbs everything, so it wins over any current value.
            if (newService == ExchangeService.Both)
            {
                oServices = ExchangeService.Both;
            }
            else
            {
                if (newService == ExchangeService.FrontEndTransport)
                {
                    if (currentService == ExchangeService.None)
                    {
                        oServices = newService;
                    }

                    if (currentService == ExchangeService.HubTransport)
                    {
                        oServices = ExchangeService.Both;
                    }

                }

                if (newService == ExchangeService.HubTransport)
                {
                    if (currentService == ExchangeService.None)
                    {
                        oServices = newService;
                    }

                    if (currentService == ExchangeService.FrontEndTransport)
                    {
                        oServices = ExchangeService.Both;
                    }
                }
            }

            return oServices;
        }

        /// <summary>
        /// Registers and enables the agent only when a lookup in the given scope finds none, so a
        /// repeat call changes nothing, and an existing but disabled agent is not enabled here.
        /// Returns an empty string on success, which callers test with == string.Empty, or a
        /// message carrying the PowerShell error text. Exception types other than the two caught
        /// here propagate to the caller.
        /// </summary>
        private string InstallAgent(string identity, string factoryName, string assemblyFileSpec, ExchangeTransportServiceScope scope)
        {
            string errorMessage = string.Empty;

            try
            {
                TransportAgentProperties transportAgentProps;
                // The returned properties are not read; only whether the agent exists matters.
                bool agentExists = psInterface.GetTransportAgent(identity, out transportAgentProps, scope);

                if (!agentExists)
                {
                    // Enabling follows installing; if the install throws, the enable is skipped
                    // and the message covers both steps.
                    this.psInterface.InstallTransportAgent(identity, assemblyFileSpec, factoryName, scope);
                    this.psInterface.EnableTransportAgent(identity, scope);
                }
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Could not install or enable the \"{0}\" transport agent.\r\n{1}", identity, powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Could not install or enable the \"{0}\" transport agent due to a PowerShell command error.\r\n{1}", identity, powerShellInvokeException.Message);
            }

            return errorMessage;
        }

        /// <summary>
        /// Removes the agent only if the lookup finds it in that scope, so an agent that is already
        /// absent counts as success.
        /// </summary>
        private string UninstallAgent(string identity, ExchangeTransportServiceScope scope)
        {
            string errorMessage = string.Empty;

            try
            {
                TransportAgentProperties transportAgentProps;
                bool agentExists = psInterface.GetTransportAgent(identity, out transportAgentProps, scope);

                if (agentExists)
                {
                    psInterface.UninstallTransportAgent(identity, scope);
                }
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Could not uninstall the \"{0}\" transport agent.\r\n{1}", identity, powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Could not uninstall \"{0}\" transport agent due to a PowerShell command error.\r\n{1}", identity, powerShellInvokeException.Message);
            }
            
            return errorMessage;
        }

        /// <summary>
        /// Fills the caller's properties object in place. If the lookup finds the agent, it copies
        /// Installed, Enabled and the identity Exchange reports; if not, it sets Installed and
        /// Enabled to false and uses the requested identity. On an exception the object keeps its
        /// previous values and only the message is returned.
        /// </summary>
        private string GetAgentStatus(string identity, ORFAgentProperties propsORF, ExchangeTransportServiceScope scope)
        {
            string errorMessage = string.Empty;

            try
            {
                TransportAgentProperties transportAgentProps;
                bool agentExists = psInterface.GetTransportAgent(identity, out transportAgentProps, scope);

                if (agentExists)
                {
                    propsORF.Installed = true;
                    propsORF.Enabled = transportAgentProps.Enabled;
                    propsORF.Identity = transportAgentProps.Identity;
                }
                else
                {
                    propsORF.Installed = false;
                    propsORF.Enabled = false;
                    propsORF.Identity = identity;
                }
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Could not get the status of the \"{0}\" transport agent.\r\n{1}", identity, powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Could not get the status of the \"{0}\" transport agent due to a PowerShell command error.\r\n{1}", identity, powerShellInvokeException.Message);
            }

            return errorMessage;
        }

        #region Public Methods

        /// <summary>
        /// Must run before any other public method, because every PowerShell call needs the wrapper
        /// and the role cached here decides the binaries and scopes.
        /// </summary>
        public void Initialize()
        {
            psInterface = new ExchangePowerShellInterface();
            psInterface.Initialize();

            // The role is read once; if the server's roles change later, the values here are stale
            // until Initialize runs again.
            this.exchange2013InstallationType = Exchange2013InstallationInfo.GetInstallationType();
        }

        /// <summary>
        /// The nested finally blocks make Dispose run even if Uninitialize throws, and clear the
        /// field even if Dispose throws, so a later Dispose(bool) finds null and does nothing.
        /// </summary>
        public void Uninitialize()
        {
            if (psInterface != null)
            {
                try
                {
                    try
                    {
                        psInterface.Uninitialize();
                    }
                    finally
                    {
                        psInterface.Dispose();
                    }
                }
                finally
                {
                    psInterface = null;
                }
            }
        }

        /// <summary>
        /// Registers the agents for the cached role, joining assemblyPath with the matching binary
        /// name. Pre-2013 and Edge install the receive, receive-end and routing agents. Mailbox
        /// installs the same three in the HubTransport scope, and ClientAccess installs only the
        /// receive agent in FrontEndTransport. Hybrid installs the hub receive pair, then the
        /// front-end receive agent, then routing. Each error-free step adds its service to
        /// serviceToBeRestarted, even if the agent already existed. The first error skips all later
        /// steps.
        /// </summary>
        public bool InstallORFAgent(string assemblyPath, out string errorMessage, out ExchangeService serviceToBeRestarted)
        {
            serviceToBeRestarted = ExchangeService.None;
            errorMessage = string.Empty;

            if (this.exchange2013InstallationType == Exchange2013InstallationType.None)  //Exchange 2010 or less
            {
                // Pre-2013 servers use orftagent.dll in the Unspecified scope.
                errorMessage = InstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY
                                            , ORF_SMTPRECEIVE_AGENT_FACTORY_NAME
                                            , Path.Combine(assemblyPath, ORF_SMTPRECEIVE_AGENT_BINARY_NAME)
                                            , ExchangeTransportServiceScope.Unspecified);

                if (errorMessage == string.Empty)
                {
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                    errorMessage = InstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY
                                            , ORF_SMTPRECEIVEEND_AGENT_FACTORY_NAME
                                            , Path.Combine(assemblyPath, ORF_SMTPRECEIVEEND_AGENT_BINARY_NAME)
                                            , ExchangeTransportServiceScope.Unspecified);
                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }
            else if (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
            {
                // Edge uses orftagent15.dll in the EdgeTransport scope.
                errorMessage = InstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY
                                           , ORF_SMTPRECEIVE_AGENT_FACTORY_NAME
                                           , Path.Combine(assemblyPath, ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013)
                                           , ExchangeTransportServiceScope.EdgeTransport);

                if (errorMessage == string.Empty)
                {
                    // On Edge the restart request is still recorded as HubTransport.
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                    errorMessage = InstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY
                                            , ORF_SMTPRECEIVEEND_AGENT_FACTORY_NAME
                                            , Path.Combine(assemblyPath, ORF_SMTPRECEIVEEND_AGENT_BINARY_NAME_EXCHANGE_2013)
                                            , ExchangeTransportServiceScope.EdgeTransport);
                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }
            else  //Exchange 2013
            {
                // Hybrid enters both this block and the front-end block below; ClientAccess skips
                // this one, which leaves errorMessage empty so the next check passes.
                if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole)
                {
                    errorMessage = InstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY
                                               , ORF_SMTPRECEIVE_AGENT_FACTORY_NAME
                                               , Path.Combine(assemblyPath, ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013)
                                               , ExchangeTransportServiceScope.HubTransport);
                    
                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                        errorMessage = InstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY
                                                , ORF_SMTPRECEIVEEND_AGENT_FACTORY_NAME
                                                , Path.Combine(assemblyPath, ORF_SMTPRECEIVEEND_AGENT_BINARY_NAME_EXCHANGE_2013)
                                                , ExchangeTransportServiceScope.HubTransport);

                        if (errorMessage == string.Empty)
                        {
                            serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                        }
                    }
                }

                // This check makes a failed hub step on Hybrid stop the front-end install.
                if (errorMessage == string.Empty)
                {
                    if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.ClientAccessServerRole)
                    {
                        errorMessage = InstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY
                                                    , ORF_SMTPRECEIVE_AGENT_FACTORY_NAME
                                                    , Path.Combine(assemblyPath, ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013)
                                                    , ExchangeTransportServiceScope.FrontEndTransport);
                        
                        if (errorMessage == string.Empty)
                        {
                            // For Hybrid, HubTransport is already recorded, so this turns the
                            // result into Both.
                            serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.FrontEndTransport);
                        }
                    }
                }
            }

            // The routing agent is installed for pre-2013, Hybrid, Mailbox and Edge; ClientAccess
            // matches neither branch and gets none.
            if (errorMessage == string.Empty)
            {
                if (this.exchange2013InstallationType == Exchange2013InstallationType.None)  //Exchange 2010 or less
                {
                    errorMessage = InstallAgent(ORF_ROUTING_AGENT_IDENTITY
                                                , ORF_ROUTING_AGENT_FACTORY_NAME
                                                , Path.Combine(assemblyPath, ORF_ROUTING_AGENT_BINARY_NAME)
                                                , ExchangeTransportServiceScope.Unspecified);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
                else if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole || this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
                {
                    // Edge keeps its own scope, while Hybrid and Mailbox put routing in the hub
                    // service.
                    ExchangeTransportServiceScope scope = this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole ? ExchangeTransportServiceScope.EdgeTransport : ExchangeTransportServiceScope.HubTransport;

                    errorMessage = InstallAgent(ORF_ROUTING_AGENT_IDENTITY
                                                , ORF_ROUTING_AGENT_FACTORY_NAME
                                                , Path.Combine(assemblyPath, ORF_ROUTING_AGENT_BINARY_NAME_EXCHANGE_2013)
                                                , scope);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }

            // Success means errorMessage stayed empty through every step that ran.
            return (errorMessage == string.Empty);
        }

        /// <summary>
        /// Removes the agents that InstallORFAgent registers for the detected role. The role blocks
        /// are separate ifs, so Hybrid runs both the FrontEndTransport block and the HubTransport
        /// block, in that order; the HubTransport block only if the FrontEndTransport one succeeded.
        /// </summary>
        public bool UninstallORFAgent(out string errorMessage, out ExchangeService serviceToBeRestarted)
        {
            serviceToBeRestarted = ExchangeService.None;
            errorMessage = string.Empty;

            // Pre-2013 removes the receive agent, then the receive-end agent, in the Unspecified
            // scope; each step adds HubTransport to the restart set.
            if (this.exchange2013InstallationType == Exchange2013InstallationType.None) //Exchange 2010 or less
            {
                errorMessage = UninstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY, ExchangeTransportServiceScope.Unspecified);

                if (errorMessage == string.Empty)
                {
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                    errorMessage = UninstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, ExchangeTransportServiceScope.Unspecified);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }

            // In the front-end scope only the receive agent is removed, matching what
            // InstallORFAgent puts there.
            if (this.exchange2013InstallationType == Exchange2013InstallationType.ClientAccessServerRole || this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid)
            {
                errorMessage = UninstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY, ExchangeTransportServiceScope.FrontEndTransport);

                if (errorMessage == string.Empty)
                {
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.FrontEndTransport);
                }
            }

            // On Mailbox the front-end block is skipped, so errorMessage is still empty when this
            // check runs.
            if (errorMessage == string.Empty && (this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole || this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid))
            {
                errorMessage = UninstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY, ExchangeTransportServiceScope.HubTransport);

                if (errorMessage == string.Empty)
                {
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                    errorMessage = UninstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, ExchangeTransportServiceScope.HubTransport);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }

            // Edge removes the receive pair in the EdgeTransport scope but records HubTransport
            // for the restart, as install does.
            if (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
            {
                errorMessage = UninstallAgent(ORF_SMTPRECEIVE_AGENT_IDENTITY, ExchangeTransportServiceScope.EdgeTransport);

                if (errorMessage == string.Empty)
                {
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);

                    errorMessage = UninstallAgent(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, ExchangeTransportServiceScope.EdgeTransport);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }

            // Routing removal mirrors install: ClientAccess skips it, Edge uses EdgeTransport, and
            // Hybrid or Mailbox use HubTransport. For example, a Hybrid run where every step
            // succeeds merges FrontEndTransport and then HubTransport into Both.
            if (errorMessage == string.Empty)
            {
                if (this.exchange2013InstallationType == Exchange2013InstallationType.None)  //Exchange 2010 or less
                {
                    errorMessage = UninstallAgent(ORF_ROUTING_AGENT_IDENTITY, ExchangeTransportServiceScope.Unspecified);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
                else if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole || this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole) //Exchange 2013
                {
                    ExchangeTransportServiceScope scope = this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole ? ExchangeTransportServiceScope.EdgeTransport : ExchangeTransportServiceScope.HubTransport;

                    errorMessage = UninstallAgent(ORF_ROUTING_AGENT_IDENTITY, scope);

                    if (errorMessage == string.Empty)
                    {
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(serviceToBeRestarted, ExchangeService.HubTransport);
                    }
                }
            }

            return (errorMessage == string.Empty);
        }

        /// <summary>
        /// Reports three agents, each starting as a fresh ORFAgentProperties (not installed, not
        /// enabled, empty identity) that the role's lookups then fill. Hybrid checks the receive
        /// agent in both FrontEndTransport and HubTransport and reports it installed or enabled
        /// only if both scopes agree. For example, installed in front-end but not in hub gives
        /// Installed false. For ClientAccess the receive-end agent is not queried and keeps its
        /// defaults. An error stops later lookups, so the remaining objects stay at their defaults.
        /// </summary>
        public bool GetORFAgentStatus(out ORFAgentProperties smtpReceiveAgentProps, out ORFAgentProperties smtpEndReceiveAgentProps, out ORFAgentProperties routingAgentProps, out string errorMessage)
        {
            // The later == string.Empty checks compare by value, so "" works the same as
            // string.Empty.
            errorMessage = "";

            smtpReceiveAgentProps = new ORFAgentProperties();
            smtpEndReceiveAgentProps = new ORFAgentProperties();
            routingAgentProps = new ORFAgentProperties();

            if (this.exchange2013InstallationType == Exchange2013InstallationType.None)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, smtpReceiveAgentProps, ExchangeTransportServiceScope.Unspecified);
            }

            // The role is a single value, so at most one of these receive-agent blocks runs.
            if (this.exchange2013InstallationType == Exchange2013InstallationType.ClientAccessServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, smtpReceiveAgentProps, ExchangeTransportServiceScope.FrontEndTransport);
            }

            if (this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, smtpReceiveAgentProps, ExchangeTransportServiceScope.HubTransport);
            }

            if (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, smtpReceiveAgentProps, ExchangeTransportServiceScope.EdgeTransport);
            }

            if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid)
            {
                // Separate objects keep the two scope results apart until they are combined.
                ORFAgentProperties frontEndProps = new ORFAgentProperties(), hubTransportProps = new ORFAgentProperties();

                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, frontEndProps, ExchangeTransportServiceScope.FrontEndTransport);

                if (errorMessage == string.Empty)
                {
                    errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY, hubTransportProps, ExchangeTransportServiceScope.HubTransport);
                }

                if (errorMessage == string.Empty)
                {
                    smtpReceiveAgentProps.Installed = (frontEndProps.Installed && hubTransportProps.Installed);
                    smtpReceiveAgentProps.Enabled = (frontEndProps.Enabled && hubTransportProps.Enabled);
                    // The identity is set from the constant rather than from either lookup's
                    // reported identity.
                    smtpReceiveAgentProps.Identity = ORF_SMTPRECEIVE_AGENT_IDENTITY;
                }
            }

            // From here each lookup also requires an empty errorMessage, so a receive-agent
            // failure skips the rest.
            if (errorMessage == string.Empty && this.exchange2013InstallationType == Exchange2013InstallationType.None)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, smtpEndReceiveAgentProps, ExchangeTransportServiceScope.Unspecified);
            }

            if (errorMessage == string.Empty && this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, smtpEndReceiveAgentProps, ExchangeTransportServiceScope.HubTransport);
            }

            if (errorMessage == string.Empty && this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, smtpEndReceiveAgentProps, ExchangeTransportServiceScope.EdgeTransport);
            }

            if (errorMessage == string.Empty && this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid)
            {
                // Hybrid reads the receive-end agent only from the hub scope, where
                // InstallORFAgent registers it.
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVEEND_AGENT_IDENTITY, smtpEndReceiveAgentProps, ExchangeTransportServiceScope.HubTransport);
            }

            if (errorMessage == string.Empty)
            {
                if (this.exchange2013InstallationType == Exchange2013InstallationType.None)
                {
                    errorMessage = GetAgentStatus(ORF_ROUTING_AGENT_IDENTITY, routingAgentProps, ExchangeTransportServiceScope.Unspecified);
                }
                else if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.MailboxServerRole)
                {
                    errorMessage = GetAgentStatus(ORF_ROUTING_AGENT_IDENTITY, routingAgentProps, ExchangeTransportServiceScope.HubTransport);
                }
                else if (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
                {
                    errorMessage = GetAgentStatus(ORF_ROUTING_AGENT_IDENTITY, routingAgentProps, ExchangeTransportServiceScope.EdgeTransport);
                }
                else
                {
                    // InstallORFAgent installs no routing agent for ClientAccess, so the defaults
                    // are set without a PowerShell call.
                    routingAgentProps.Installed = false;
                    routingAgentProps.Enabled = false;
                    routingAgentProps.Identity = ORF_ROUTING_AGENT_IDENTITY;
                }
            }

            return (errorMessage == string.Empty);
        }

        /// <summary>
        /// The wrapper is passed true for pre-2013 servers and false for any 2013-style role. On
        /// failure the path stays empty and the message holds the PowerShell error.
        /// </summary>
        public bool GetReplayDirectoryPath(out string replayDirectoryPath, out string errorMessage)
        {
            errorMessage = string.Empty;
            replayDirectoryPath = string.Empty;

            try
            {
                replayDirectoryPath = psInterface.GetReplayDirectoryPath(this.exchange2013InstallationType == Exchange2013InstallationType.None); //None is for Exchange 2010 or less
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Could not get the Replay Directory path.\r\n{0}", powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Could not get the Replay Directory path due to a PowerShell command error.\r\n{0}", powerShellInvokeException.Message);
            }

            return (errorMessage == string.Empty);
        }

        /// <summary>
        /// Fills the caller's list through the wrapper. Pre-2013 and Edge roles are turned away
        /// with a message and false before any PowerShell call. What the list holds after a failed
        /// call depends on the wrapper.
        /// </summary>
        public bool GetHealthMonitoringMailboxEmailAddresses(List<string> emailAddresses, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (this.exchange2013InstallationType == Exchange2013InstallationType.None)
            {
                errorMessage = "Retrieving the list of Exchange Health Monitoring Mailbox email addresses is supported only under Microsoft Exchange 2013 or later.";
                return false;
            }

            if (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole)
            {
                errorMessage = "Retrieving the list of Exchange Health Monitoring Mailbox email addresses is not supported under the Edge Transport Server role of Microsoft Exchange 2013 or later versions.";
                return false;
            }

            try
            {
                psInterface.GetHealthMonitoringMailboxEmailAddresses(emailAddresses);
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Could not get the Exchange Health Monitoring Mailbox email addresses.\r\n{0}", powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Could not get the Exchange Health Monitoring Mailbox email addresses due to a PowerShell command error.\r\n{0}", powerShellInvokeException.Message);
            }

            return (errorMessage == string.Empty);
        }
        /// <summary>
        /// Sets the receive agent to priority 1 and the routing agent to 2 in the scopes where
        /// InstallORFAgent puts them: Unspecified without v15 roles, EdgeTransport on Edge and
        /// HubTransport on Mailbox and Hybrid; the receive agent also in FrontEndTransport on
        /// ClientAccess and Hybrid. A failing call skips the ones after it.
        /// </summary>
        public bool SetTopPriority(out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                // Nested conditional: None gives Unspecified, Edge gives EdgeTransport, and any
                // other role gives HubTransport; for ClientAccess the block that uses this value
                // is skipped.
                ExchangeTransportServiceScope scope = this.exchange2013InstallationType == Exchange2013InstallationType.None ? ExchangeTransportServiceScope.Unspecified : (this.exchange2013InstallationType == Exchange2013InstallationType.EdgeTransportServerRole ? ExchangeTransportServiceScope.EdgeTransport : ExchangeTransportServiceScope.HubTransport);

                if (this.exchange2013InstallationType != Exchange2013InstallationType.ClientAccessServerRole)
                {
                    // The receive agent is set before the routing agent, so if the first call
                    // throws, the routing agent keeps its old priority.
                    psInterface.SetTransportAgentPriority(ORF_SMTPRECEIVE_AGENT_IDENTITY, ORF_SMTPRECEIVE_AGENT_PRIORITY, scope);
                    psInterface.SetTransportAgentPriority(ORF_ROUTING_AGENT_IDENTITY, ORF_ROUTING_AGENT_PRIORITY, scope);
                }
                
                if (this.exchange2013InstallationType == Exchange2013InstallationType.Hybrid || this.exchange2013InstallationType == Exchange2013InstallationType.ClientAccessServerRole)
                {
                    psInterface.SetTransportAgentPriority(ORF_SMTPRECEIVE_AGENT_IDENTITY, ORF_SMTPRECEIVE_AGENT_PRIORITY, ExchangeTransportServiceScope.FrontEndTransport);
                }
            }
            catch (ExchangePowerShellInterfaceError powerShellException)
            {
                errorMessage = String.Format("Unable to set priority.\r\n{0}", powerShellException.Message);
            }
            catch (PowerShellInvokeError powerShellInvokeException)
            {
                errorMessage = String.Format("Unable to set priority due to a PowerShell command error.\r\n{0}", powerShellInvokeException.Message);
            }

            return (errorMessage == string.Empty);
        }
 
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose(true) suppresses finalization.
        /// </summary>
        ~Application()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the wrapper without calling its Uninitialize, unlike the public Uninitialize.
        /// The field is cleared in a finally, so a second call does nothing. disposing is true when
        /// called from Dispose, which also suppresses the finalizer, and false when called from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (psInterface != null)
            {
                try
                {
                    psInterface.Dispose();
                }
                finally
                {
                    psInterface = null;
                }
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
