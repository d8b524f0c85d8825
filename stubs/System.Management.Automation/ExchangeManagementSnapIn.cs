// Stand-in for Microsoft Exchange Server's management snap-in: the cmdlets that the Exchange helper runs,
// working on a plain-text state of Exchange kept in the folder that EXCHANGE_STANDIN_DIR names.
//   TransportAgents.Hub.txt, TransportAgents.FrontEnd.txt, TransportAgents.Edge.txt: one agent a line in
//     priority order, tab-separated: identity, factory, assembly path, enabled (True or False).
//   ReplayDirectoryPath.txt: the replay directory path of this server.
//   MonitoringMailboxes.txt: the health-monitoring mailboxes' addresses, one a line.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace System.Management.Automation
{
    internal sealed class ExchangeManagementSnapIn
    {
        private const string STATE_FOLDER_VARIABLE = "EXCHANGE_STANDIN_DIR";
        private static readonly string[] SnapInNames = { "Microsoft.Exchange.Management.PowerShell.SnapIn", "Microsoft.Exchange.Management.PowerShell.E2010" };
        private static readonly string[] CommandNames = { "Get-TransportAgent", "Install-TransportAgent", "Enable-TransportAgent", "Uninstall-TransportAgent",
                                                          "Set-TransportAgent", "Get-TransportServer", "Get-TransportService", "Get-Mailbox" };
        private static readonly string[] TransportServices = { "Hub", "FrontEnd", "Edge" };

        private readonly string stateFolder;

        private ExchangeManagementSnapIn(string stateFolder)
        {
            this.stateFolder = stateFolder;
        }

        /// <summary>
        /// Returns null when the snap-in is unknown or no Exchange state folder exists.
        /// </summary>
        internal static ExchangeManagementSnapIn Load(string name)
        {
            string folder = Environment.GetEnvironmentVariable(STATE_FOLDER_VARIABLE);

            if (!SnapInNames.Contains(name, StringComparer.OrdinalIgnoreCase) || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            return new ExchangeManagementSnapIn(folder);
        }

        internal bool HasCommand(string name)
        {
            return CommandNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the command; what it refuses is written to errors, as Exchange's cmdlets report it.
        /// </summary>
        internal Collection<PSObject> Invoke(string commandName, Dictionary<string, object> parameters, PSDataCollection<ErrorRecord> errors)
        {
            Collection<PSObject> results = new Collection<PSObject>();

            try
            {
                switch (commandName.ToLowerInvariant())
                {
                    case "get-transportagent":
                        List<string[]> agents = ReadAgents(parameters);
                        for (int i = 0; i < agents.Count; i++)
                        {
                            results.Add(CreateObject("Identity", agents[i][0], "TransportAgentFactory", agents[i][1], "AssemblyPath", agents[i][2],
                                                     "Enabled", bool.Parse(agents[i][3]), "Priority", i + 1));
                        }
                        break;
                    case "install-transportagent":
                        InstallTransportAgent(parameters);
                        break;
                    case "enable-transportagent":
                        ChangeAgent(parameters, delegate(List<string[]> list, int index) { list[index][3] = bool.TrueString; });
                        break;
                    case "uninstall-transportagent":
                        // Exchange's Uninstall-TransportAgent prompts for confirmation; this stub
                        // can't prompt, so it refuses unless Confirm was passed as false.
                        if (!false.Equals(GetParameter(parameters, "Confirm")))
                        {
                            throw new InvalidOperationException("The command asks for confirmation, and this host cannot prompt.");
                        }
                        ChangeAgent(parameters, delegate(List<string[]> list, int index) { list.RemoveAt(index); });
                        break;
                    case "set-transportagent":
                        int priority = Convert.ToInt32(GetParameter(parameters, "Priority"));
                        ChangeAgent(parameters, delegate(List<string[]> list, int index) { SetPriority(list, index, priority); });
                        break;
                    case "get-transportserver":
                    case "get-transportservice":
                        object identity;
                        // Only this machine is known: any other Identity fails, where Exchange
                        // would look the server up in the organisation.
                        if (parameters.TryGetValue("Identity", out identity) && !string.Equals(Convert.ToString(identity), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(string.Format("The transport server \"{0}\" couldn't be found.", identity));
                        }
                        string replayFile = Path.Combine(stateFolder, "ReplayDirectoryPath.txt");
                        results.Add(CreateObject("Name", Environment.MachineName, "ReplayDirectoryPath", File.Exists(replayFile) ? File.ReadAllText(replayFile).Trim() : null));
                        break;
                    case "get-mailbox":
                        string mailboxFile = Path.Combine(stateFolder, "MonitoringMailboxes.txt");
                        // Without the Monitoring switch this stub returns no mailboxes at all,
                        // whereas Exchange's Get-Mailbox lists ordinary mailboxes.
                        if (parameters.ContainsKey("Monitoring") && File.Exists(mailboxFile))
                        {
                            foreach (string address in File.ReadAllLines(mailboxFile).Select(line => line.Trim()).Where(line => line.Length > 0))
                            {
                                results.Add(CreateObject("PrimarySmtpAddress", address));
                            }
                        }
                        break;
                }
            }
            catch (Exception ex) // what a cmdlet fails on, such as an unreadable agent list, is its error
            {
                errors.Add(new ErrorRecord(ex));
            }

            return results;
        }

        private static PSObject CreateObject(params object[] namesAndValues)
        {
            PSObject result = new PSObject();

            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                result.Properties.Add(new PSNoteProperty((string)namesAndValues[i], namesAndValues[i + 1]));
            }
            return result;
        }

        private static object GetParameter(Dictionary<string, object> parameters, string name)
        {
            object value;

            if (!parameters.TryGetValue(name, out value) || (value == null))
            {
                throw new InvalidOperationException(string.Format("The parameter '{0}' is missing.", name));
            }
            return value;
        }

        private string GetAgentsFile(Dictionary<string, object> parameters)
        {
            object service;
            string serviceName = parameters.TryGetValue("TransportService", out service) ? Convert.ToString(service) : "Hub";
            string knownName = TransportServices.FirstOrDefault(name => name.Equals(serviceName, StringComparison.OrdinalIgnoreCase));

            if (knownName == null)
            {
                throw new InvalidOperationException(string.Format("\"{0}\" is not a transport service.", serviceName));
            }
            return Path.Combine(stateFolder, "TransportAgents." + knownName + ".txt");
        }

        private List<string[]> ReadAgents(Dictionary<string, object> parameters)
        {
            string file = GetAgentsFile(parameters);

            if (!File.Exists(file))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(file).Where(line => line.Trim().Length > 0).Select(line => line.Split('\t')).ToList();
        }

        private void WriteAgents(Dictionary<string, object> parameters, List<string[]> agents)
        {
            File.WriteAllLines(GetAgentsFile(parameters), agents.Select(agent => string.Join("\t", agent)));
        }

        /// <summary>
        /// A new agent is disabled and comes last in priority.
        /// </summary>
        private void InstallTransportAgent(Dictionary<string, object> parameters)
        {
            string name = Convert.ToString(GetParameter(parameters, "Name"));
            List<string[]> agents = ReadAgents(parameters);

            if (agents.Any(agent => agent[0].Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(string.Format("A transport agent named \"{0}\" already exists.", name));
            }

            agents.Add(new string[] { name, Convert.ToString(GetParameter(parameters, "TransportAgentFactory")),
                                      Convert.ToString(GetParameter(parameters, "AssemblyPath")), bool.FalseString });
            WriteAgents(parameters, agents);
        }

        private void ChangeAgent(Dictionary<string, object> parameters, Action<List<string[]>, int> change)
        {
            string identity = Convert.ToString(GetParameter(parameters, "Identity"));
            List<string[]> agents = ReadAgents(parameters);
            int index = agents.FindIndex(agent => agent[0].Equals(identity, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                throw new InvalidOperationException(string.Format("The transport agent \"{0}\" couldn't be found.", identity));
            }

            change(agents, index);
            WriteAgents(parameters, agents);
        }

        /// <summary>
        /// Moves the agent to that priority; the agents between shift by one.
        /// </summary>
        private static void SetPriority(List<string[]> agents, int index, int priority)
        {
            if (priority < 1 || priority > agents.Count)
            {
                throw new InvalidOperationException(string.Format("The priority must be between 1 and {0}.", agents.Count));
            }

            string[] agent = agents[index];
            agents.RemoveAt(index);
            agents.Insert(priority - 1, agent);
        }
    }
}
