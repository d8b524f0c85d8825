/*
 * Opens one PowerShell runspace loaded with Exchange's management snap-in and runs
 * transport-agent, transport-server and mailbox cmdlets through it. Initialize tries the snap-in
 * names in order and keeps the first runspace that opens. Each public cmdlet method builds its
 * command with CreateCommand and hands it to Invoke. Invoke binds the command to the shared
 * runspace and disposes it afterwards. It turns a runtime exception, or the first record in the
 * error stream, into PowerShellInvokeError. Initialize must succeed before any cmdlet call, or
 * Invoke throws ExchangePowerShellInterfaceError; Uninitialize and Dispose close the runspace and
 * can be called more than once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Raised when the Exchange PowerShell session itself fails: the snap-in is not loaded or the session is not open.
    /// </summary>
    public class ExchangePowerShellInterfaceError : System.Exception
    {
        public ExchangePowerShellInterfaceError(string message) : base(message)
        { }
    }

    /// <summary>
    /// Raised with the message of an error that an Exchange cmdlet reports.
    /// </summary>
    public class PowerShellInvokeError : System.Exception
    {
        public PowerShellInvokeError(string message) : base(message)
        { }
    }

    /// <summary>
    /// Runs Exchange's own cmdlets in one PowerShell runspace with Exchange's management snap-in.
    /// </summary>
    internal sealed class ExchangePowerShellInterface : IDisposable
    {
        // Exchange 2013 and later versions, then Exchange 2010.
        private static readonly string[] EXCHANGE_MANAGEMENT_SNAPINS = new string[]
        {
            "Microsoft.Exchange.Management.PowerShell.SnapIn",
            "Microsoft.Exchange.Management.PowerShell.E2010"
        };

        /// <summary>
        /// Null until Initialize opens a runspace, and null again after Uninitialize; Invoke checks
        /// it before every command.
        /// </summary>
        private Runspace runspace;

        public void Initialize()
        {
            // Closing any earlier runspace first lets Initialize be called again without leaving
            // the old one open.
            Uninitialize();

            // Ends up holding the message of the last snap-in that failed, so when both fail the
            // final error carries the E2010 failure.
            string lastError = string.Empty;

            foreach (string snapInName in EXCHANGE_MANAGEMENT_SNAPINS)
            {
                try
                {
                    // Each attempt starts from a fresh default session, so a snap-in that failed
                    // to import leaves nothing behind for the next name.
                    InitialSessionState sessionState = InitialSessionState.CreateDefault();
                    PSSnapInException snapInWarning;
                    // Warnings returned in snapInWarning are ignored; only an exception makes the
                    // loop move on to the next snap-in name.
                    sessionState.ImportPSSnapIn(snapInName, out snapInWarning);

                    runspace = RunspaceFactory.CreateRunspace(sessionState);
                    runspace.Open();
                    // The first snap-in whose runspace opens wins, and later names are not tried.
                    return;
                }
                catch (Exception ex)
                {
                    // Drops a runspace that was created but failed to open, so the next attempt
                    // starts with the field null.
                    Uninitialize();
                    lastError = ex.Message;
                }
            }

            // Reached only after every snap-in name has failed.
            throw new ExchangePowerShellInterfaceError(String.Format("Could not open an Exchange Management PowerShell session.\r\n{0}", lastError));
        }

        public void Uninitialize()
        {
            if (runspace != null)
            {
                // Dispose and clearing the field run even if Close throws, so the object never
                // keeps a half-closed runspace; an exception from Close still reaches the caller.
                try
                {
                    runspace.Close();
                }
                finally
                {
                    runspace.Dispose();
                    runspace = null;
                }
            }
        }

        /// <summary>
        /// Creates the command with -TransportService for the scope; Unspecified leaves it out.
        /// </summary>
        private static PowerShell CreateCommand(string commandName, ExchangeTransportServiceScope scope)
        {
            PowerShell command = PowerShell.Create();
            command.AddCommand(commandName);

            // Unspecified matches no case and adds no parameter, which the Get-Mailbox and
            // transport-server queries rely on.
            switch (scope)
            {
                case ExchangeTransportServiceScope.FrontEndTransport:
                    command.AddParameter("TransportService", "FrontEnd");
                    break;
                case ExchangeTransportServiceScope.HubTransport:
                    command.AddParameter("TransportService", "Hub");
                    break;
                case ExchangeTransportServiceScope.EdgeTransport:
                    command.AddParameter("TransportService", "Edge");
                    break;
            }

            return command;
        }

        private Collection<PSObject> Invoke(PowerShell command)
        {
            // The command is disposed on every path, including the throws below, so each call
            // needs a newly created command.
            using (command)
            {
                if (runspace == null)
                {
                    throw new ExchangePowerShellInterfaceError("The Exchange Management PowerShell session is not open.");
                }

                Collection<PSObject> results;

                try
                {
                    // Binding to the shared runspace makes the snap-in's cmdlets resolvable for
                    // this command.
                    command.Runspace = runspace;
                    results = command.Invoke();
                }
                catch (RuntimeException ex)
                {
                    // Terminating errors, such as an unknown cmdlet or a failed parameter binding,
                    // are rethrown with only their message.
                    throw new PowerShellInvokeError(ex.Message);
                }

                // Non-terminating errors do not make Invoke throw; they land in the error stream.
                // Only the first is reported, and any partial results are discarded.
                if (command.Streams.Error.Count > 0)
                {
                    throw new PowerShellInvokeError(command.Streams.Error[0].ToString());
                }

                return results;
            }
        }

        private static string GetPropertyString(PSObject result, string propertyName)
        {
            PSPropertyInfo property = result.Properties[propertyName];
            // A missing property yields an empty string instead of null, and Convert.ToString also
            // turns a null value into an empty string.
            return (property != null) ? Convert.ToString(property.Value) : string.Empty;
        }

        public bool GetTransportAgent(string identity, out TransportAgentProperties transportAgentProperties, ExchangeTransportServiceScope scope)
        {
            // Stays null whenever the method returns false.
            transportAgentProperties = null;

            // Lists every agent of the chosen service and filters here. The identity comparison
            // ignores case, and the first match wins.
            foreach (PSObject agent in Invoke(CreateCommand("Get-TransportAgent", scope)))
            {
                if (string.Equals(GetPropertyString(agent, "Identity"), identity, StringComparison.OrdinalIgnoreCase))
                {
                    transportAgentProperties = new TransportAgentProperties();
                    transportAgentProperties.Identity = GetPropertyString(agent, "Identity");
                    transportAgentProperties.Enabled = Convert.ToBoolean(agent.Properties["Enabled"].Value);
                    return true;
                }
            }

            return false;
        }

        public void InstallTransportAgent(string identity, string assemblyFileSpec, string factoryName, ExchangeTransportServiceScope scope)
        {
            // Registers the agent from the factory type in the given assembly; enabling it is a
            // separate call to EnableTransportAgent.
            Invoke(CreateCommand("Install-TransportAgent", scope)
                       .AddParameter("Name", identity)
                       .AddParameter("TransportAgentFactory", factoryName)
                       .AddParameter("AssemblyPath", assemblyFileSpec));
        }

        public void EnableTransportAgent(string identity, ExchangeTransportServiceScope scope)
        {
            Invoke(CreateCommand("Enable-TransportAgent", scope).AddParameter("Identity", identity));
        }

        public void UninstallTransportAgent(string identity, ExchangeTransportServiceScope scope)
        {
            // Setting Confirm to false stops the cmdlet from asking for confirmation, which this
            // runspace without a host could not answer.
            Invoke(CreateCommand("Uninstall-TransportAgent", scope).AddParameter("Identity", identity).AddParameter("Confirm", false));
        }

        public void SetTransportAgentPriority(string identity, int priority, ExchangeTransportServiceScope scope)
        {
            // The priority is passed through as given, with no range check here.
            Invoke(CreateCommand("Set-TransportAgent", scope).AddParameter("Identity", identity).AddParameter("Priority", priority));
        }

        /// <summary>
        /// Reads the replay directory of this server, from Get-TransportServer up to Exchange 2010 and from
        /// Get-TransportService in later versions.
        /// </summary>
        public string GetReplayDirectoryPath(bool exchange2010OrEarlier)
        {
            string commandName = exchange2010OrEarlier ? "Get-TransportServer" : "Get-TransportService";
            // Identity is this machine's name, so only the local server's settings are read.
            Collection<PSObject> results = Invoke(CreateCommand(commandName, ExchangeTransportServiceScope.Unspecified).AddParameter("Identity", Environment.MachineName));

            if (results.Count == 0)
            {
                throw new PowerShellInvokeError(String.Format("{0} returned no transport server.", commandName));
            }

            // Only the first result is used, and a missing property gives an empty path.
            return GetPropertyString(results[0], "ReplayDirectoryPath");
        }

        public void GetHealthMonitoringMailboxEmailAddresses(List<string> emailAddresses)
        {
            // Clearing first means the list holds only this call's addresses. If Invoke throws,
            // the list is left empty.
            emailAddresses.Clear();

            // Monitoring is a switch parameter, so adding it by name alone turns it on.
            foreach (PSObject mailbox in Invoke(CreateCommand("Get-Mailbox", ExchangeTransportServiceScope.Unspecified).AddParameter("Monitoring")))
            {
                emailAddresses.Add(GetPropertyString(mailbox, "PrimarySmtpAddress"));
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Delegates to Uninitialize, so a using block closes the runspace.
        /// </summary>
        public void Dispose()
        {
            Uninitialize();
        }

        #endregion
    }
}
