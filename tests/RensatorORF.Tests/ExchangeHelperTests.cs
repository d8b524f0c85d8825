/*
 * Runs the Exchange helper's command line through its Main, with the console output captured and
 * the exit code kept, against a new state folder for each test that the Exchange snap-in finds
 * through EXCHANGE_STANDIN_DIR. Each test sets the server roles through TestEnvironment and may
 * seed agent lists or mailbox files. It then runs helper options such as -i, -u, -s, -stp, -gr,
 * -ghm and -uhm, and checks both the printed result and the agent files left behind. Agents and
 * SeedAgents convert between the tab-separated lines in the state files and semicolon-separated
 * strings, so expected rows can be written as plain literals.
 */
extern alias helper;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rensator.ORF.TransportAgents;
using Xunit;
using HelperProgram = helper::Rensator.ORF.ExchangeHelper.Program;

namespace Rensator.ORF.Tests
{
    /// <summary>
    /// Runs the helper as its users do, through Program, over the stand-in's state of Exchange.
    /// </summary>
    public class ExchangeHelperTests
    {
        private const string RECEIVE = "Rensator ORF SMTP Receive Agent";
        private const string SIGNING = "Rensator ORF Inbound Signing Agent";
        private const string ROUTING = "Rensator ORF Routing Agent";
        private readonly string exchangeState;
        /// <summary>
        /// Set by each Run to the value Main returned, so a test reads it right after the Run whose
        /// result it checks.
        /// </summary>
        private int exitCode;

        /// <summary>
        /// xUnit builds a new instance for every test, so every test gets its own empty folder,
        /// named with a fresh GUID, and roles are set to none before the test sets its own.
        /// </summary>
        public ExchangeHelperTests()
        {
            TestEnvironment.SetRoles();
            exchangeState = Path.Combine(TestEnvironment.Root, "exchange-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exchangeState);
            // The variable is process-wide and is read when the helper imports the snap-in, so it
            // must point at this folder before Run; ExchangeErrorsBecomeTheActionsError later
            // clears it on purpose.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DIR", exchangeState);
        }

        /// <summary>
        /// Console.Out is swapped for a buffer only for the call and is restored in finally, even
        /// if Main throws; CRLF is turned into LF so that expected strings can use \n.
        /// </summary>
        private string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                exitCode = HelperProgram.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Replace("\r\n", "\n");
        }

        private string StateFile(string name)
        {
            return Path.Combine(exchangeState, name);
        }

        /// <summary>
        /// The agents of one transport service, in priority order, as identity;factory;assembly path;enabled.
        /// </summary>
        private string[] Agents(string service)
        {
            string file = StateFile("TransportAgents." + service + ".txt");
            // A service whose file doesn't exist yet yields an empty array, as the snap-in treats
            // a missing file as having no agents.
            return File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Replace('\t', ';')).ToArray() : new string[0];
        }

        private void SeedAgents(string service, params string[] agents)
        {
            // Overwrites the service's whole file, turning every ';' into a tab, so a seeded field
            // can't itself contain ';'.
            File.WriteAllLines(StateFile("TransportAgents." + service + ".txt"), agents.Select(agent => agent.Replace(';', '\t')));
        }

        [Fact]
        public void HelpAndAWrongArgument()
        {
            Assert.Contains("Usage:", Run());
            Assert.Equal(0, exitCode);

            // An unknown option exits with 1 and puts the error line ahead of the usage text,
            // while no arguments at all prints the usage and exits with 0.
            string output = Run("-x");
            Assert.Equal(1, exitCode);
            Assert.StartsWith("Missing or invalid parameters.\nUsage:", output);
        }

        /// <summary>
        /// Each row gives the roles, the service expected on the second output line, the service
        /// file that must hold all three agents (null for none), and whether FrontEnd gets the
        /// receive agent alone; with FrontendTransportRole alone, for example, the result is
        /// FrontEndTransport, no Hub agents and one FrontEnd row.
        /// </summary>
        [Theory]
        [InlineData("", "HubTransport", "Hub", false)]
        [InlineData("HubTransportRole", "HubTransport", "Hub", false)]
        [InlineData("FrontendTransportRole", "FrontEndTransport", null, true)]
        [InlineData("FrontendTransportRole,HubTransportRole", "Both", "Hub", true)]
        [InlineData("EdgeTransportRole", "HubTransport", "Edge", false)]
        public void InstallPutsTheAgentsWhereTheRolesNeedThem(string roles, string serviceToRestart, string threeAgentsService, bool frontEnd)
        {
            TestEnvironment.SetRoles(roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // The test expects orftagent.dll beside the helper when no role is set and
            // orftagent15.dll with any role, compared as full paths inside the rows.
            string binary = Path.Combine(Path.GetDirectoryName(typeof(HelperProgram).Assembly.Location), (roles == "") ? "orftagent.dll" : "orftagent15.dll");
            string receive = RECEIVE + ";Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory;" + binary + ";True";
            string routing = ROUTING + ";Rensator.ORF.TransportAgents.VSRoutingAgentFactory;" + binary + ";True";

            // With -o the helper prints OK or ERROR first and then its data, which here is the
            // service to restart.
            Assert.Equal("OK\n" + serviceToRestart + "\n", Run("-o", "-i"));

            string[] agents = Agents(threeAgentsService ?? "Hub");
            if (threeAgentsService == null)
            {
                Assert.Empty(agents);
            }
            else
            {
                // All three are checked by identity and order, but only the receive and routing
                // rows are compared in full.
                Assert.Equal(new[] { RECEIVE, SIGNING, ROUTING }, agents.Select(agent => agent.Split(';')[0]));
                Assert.Equal(receive, agents[0]);
                Assert.Equal(routing, agents[2]);
            }
            // FrontEnd must hold exactly the receive row when frontEnd is true, and otherwise no
            // row.
            Assert.Equal(frontEnd ? new[] { receive } : new string[0], Agents("FrontEnd"));
            // Exchange creates the factories by these names from orftagent.dll.
            Assert.NotNull(typeof(VSSmtpReceiveAgentFactory).Assembly.GetType(receive.Split(';')[1]));
            Assert.NotNull(typeof(VSSmtpReceiveAgentFactory).Assembly.GetType(routing.Split(';')[1]));
        }

        [Fact]
        public void InstallLeavesAnAgentThatExistsAsItIs()
        {
            // The seeded receive row is disabled and has other values; it must stay as it is while
            // the other two agents are still added, giving three rows, and -i -o works in this
            // order too.
            SeedAgents("Hub", RECEIVE + ";Old.Factory;old.dll;False");

            Assert.Equal("OK\nHubTransport\n", Run("-i", "-o"));
            Assert.Equal(RECEIVE + ";Old.Factory;old.dll;False", Agents("Hub")[0]);
            Assert.Equal(3, Agents("Hub").Length);
        }

        [Fact]
        public void UninstallRemovesTheAgentsAndCanBeRepeated()
        {
            TestEnvironment.SetRoles("FrontendTransportRole", "HubTransportRole");
            SeedAgents("Hub", "Other Agent;Other.Factory;other.dll;True");
            Run("-i");

            // The seeded foreign agent must survive the uninstall, and a second -u with nothing
            // left to remove still prints OK.
            Assert.Equal("OK\nBoth\n", Run("-u", "-o"));
            Assert.Equal(new[] { "Other Agent;Other.Factory;other.dll;True" }, Agents("Hub"));
            Assert.Empty(Agents("FrontEnd"));
            Assert.Equal("OK\nBoth\n", Run("-u", "-o"));

            // A failure in FrontEndTransport is the result, whatever HubTransport does after it.
            Run("-i");
            // bool.Parse rejects this Enabled field, so Get-TransportAgent on FrontEnd records an
            // error; the test expects the uninstall as a whole to fail with exit code 1.
            SeedAgents("FrontEnd", RECEIVE + ";f;a.dll;unknown");
            Assert.StartsWith("ERROR\nCould not uninstall \"" + RECEIVE + "\"", Run("-u", "-o"));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void StatusCountsTheHybridReceiveAgentOnlyWhenEnabledInBothServices()
        {
            TestEnvironment.SetRoles("FrontendTransportRole", "HubTransportRole");
            SeedAgents("FrontEnd", RECEIVE + ";f;a.dll;True");
            SeedAgents("Hub", RECEIVE + ";f;a.dll;False", SIGNING + ";f;a.dll;True");

            // Rows read name;installed;enabled: the receive agent, enabled in FrontEnd but not in
            // Hub, counts as installed but not enabled; the signing agent, which only Hub holds,
            // is True;True; the routing agent, which is absent, is False;False.
            Assert.Equal("OK\n" + RECEIVE + ";True;False\n" + SIGNING + ";True;True\n" + ROUTING + ";False;False\n", Run("-s", "-o"));
            // Without -o the same status comes as one sentence per agent, with no OK line.
            Assert.Equal(RECEIVE + ": installed, disabled.\n" + SIGNING + ": installed, enabled.\n" + ROUTING + ": not installed, disabled.\n", Run("-s"));

            SeedAgents("FrontEnd", RECEIVE + ";f;a.dll;unknown");
            // The same unparsable Enabled field makes the status query end in ERROR.
            Assert.StartsWith("ERROR\nCould not get the status of the \"" + RECEIVE + "\"", Run("-s", "-o"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("HubTransportRole")]
        public void GetReplayDirectoryReadsTheTransportServer(string role)
        {
            TestEnvironment.SetRoles(role.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            File.WriteAllText(StateFile("ReplayDirectoryPath.txt"), @"D:\Exchange\TransportRoles\Replay");

            // With no role or with the Hub role, -gr prints the ReplayDirectoryPath that the
            // snap-in returns for this machine, trimmed.
            Assert.Equal("OK\n" + @"D:\Exchange\TransportRoles\Replay" + "\n", Run("-o", "-gr"));
        }

        /// <summary>
        /// Each row gives the role and a fragment of the expected refusal, where null means
        /// success: no role and the Edge role end with exit code 1, while the Hub role lists both
        /// addresses in file order.
        /// </summary>
        [Theory]
        [InlineData("", "supported only under Microsoft Exchange 2013")]
        [InlineData("EdgeTransportRole", "not supported under the Edge Transport Server role")]
        [InlineData("HubTransportRole", null)]
        public void HealthMonitoringMailboxesNeedAnExchange2013MailboxOrClientAccessRole(string role, string refusal)
        {
            TestEnvironment.SetRoles(role.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            File.WriteAllLines(StateFile("MonitoringMailboxes.txt"), new[] { "HealthMailbox1@example.com", "HealthMailbox2@example.com" });

            string output = Run("-ghm", "-o");

            if (refusal == null)
            {
                Assert.Equal("OK\nHealthMailbox1@example.com\nHealthMailbox2@example.com\n", output);
            }
            else
            {
                Assert.StartsWith("ERROR\n", output);
                Assert.Contains(refusal, output);
                Assert.Equal(1, exitCode);
            }
        }

        [Fact]
        public void UpdateStoresTheMailboxesWhereTheAgentsReadThem()
        {
            TestEnvironment.SetRoles("HubTransportRole");
            File.WriteAllLines(StateFile("MonitoringMailboxes.txt"), new[] { "HealthMailbox1@example.com" });
            List<string> stored = new List<string>();

            Assert.Equal("OK\nHealthMailbox1@example.com\n", Run("-uhm", "-o"));
            // Load adds the stored addresses to the list it is given, which shows that -uhm put
            // them where the agents look.
            ExchangeHealthCheckMailboxAddressLoader.Load(stored);
            Assert.Equal(new[] { "HealthMailbox1@example.com" }, stored);
        }

        /// <summary>
        /// Each row gives the roles, the service whose file holds the three agents (null when only
        /// FrontEnd is set), and whether FrontEnd holds the receive agent. The foreign agent is
        /// seeded first, so -i appends the three after it: Other, receive, signing, routing; -stp
        /// must turn that into receive, routing, Other, signing.
        /// </summary>
        [Theory]
        [InlineData("FrontendTransportRole,HubTransportRole", "Hub", true)]
        [InlineData("HubTransportRole", "Hub", false)]
        [InlineData("EdgeTransportRole", "Edge", false)]
        [InlineData("FrontendTransportRole", null, true)]
        public void SetTopPriorityPutsTheReceiveAndRoutingAgentsFirst(string roles, string service, bool frontEnd)
        {
            TestEnvironment.SetRoles(roles.Split(','));
            SeedAgents(service ?? "Hub", "Other Agent;f;a.dll;True");
            SeedAgents("FrontEnd", "Other Agent;f;a.dll;True");
            Run("-i");

            Assert.Equal("OK\n", Run("-o", "-stp"));
            if (service != null)
            {
                Assert.Equal(new[] { RECEIVE, ROUTING, "Other Agent", SIGNING }, Agents(service).Select(agent => agent.Split(';')[0]));
            }
            Assert.Equal(frontEnd ? new[] { RECEIVE, "Other Agent" } : new[] { "Other Agent" }, Agents("FrontEnd").Select(agent => agent.Split(';')[0]));
        }

        [Fact]
        public void ExchangeErrorsBecomeTheActionsError()
        {
            // With nothing installed, Set-TransportAgent can't find the receive agent, and the
            // snap-in's error text becomes the third output line after the helper's own message.
            Assert.Equal("ERROR\nUnable to set priority due to a PowerShell command error.\nThe transport agent \"" + RECEIVE + "\" couldn't be found.\n", Run("-o", "-stp"));
            Assert.Equal(1, exitCode);

            // Without the variable the snap-in import fails, so even -s reports that the E2010
            // snap-in is not installed and exits with 1.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DIR", null);
            Assert.Contains("snap-in 'Microsoft.Exchange.Management.PowerShell.E2010' is not installed", Run("-s"));
            Assert.Equal(1, exitCode);
        }
    }
}
