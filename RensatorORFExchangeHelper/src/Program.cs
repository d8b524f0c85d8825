/*
 * Parses the command line and runs one action through Application. Results are collected in two
 * lists: items for the machine-readable -o output and sentences for people. Main owns the
 * Application's lifetime. It calls Initialize before the action, and Uninitialize and Dispose
 * afterwards even if the action throws. Any exception becomes the error message. The exit code is
 * 0 on success and 1 after a parse failure or a failed action.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Runs one action of the helper. With -o, the output is a first line OK or ERROR, then the error
    /// message or the result, one item a line.
    /// </summary>
    internal static class Program
    {
        private const string USAGE =
            "Usage: RensatorORFExchangeHelper [-o] <action>\r\n" +
            "  -h,   --help                    Shows this help.\r\n" +
            "  -i,   --install                 Installs and enables the ORF transport agents.\r\n" +
            "  -u,   --uninstall               Uninstalls the ORF transport agents.\r\n" +
            "  -s,   --status                  Shows whether the ORF transport agents are installed and enabled.\r\n" +
            "  -gr,  --getreplaydirectory      Shows the replay directory path of the transport service.\r\n" +
            "  -ghm, --gethealthmonitoring     Shows the Exchange Health Monitoring mailbox email addresses.\r\n" +
            "  -uhm, --updatehealthmonitoring  Stores the Exchange Health Monitoring mailbox email addresses for the agents.\r\n" +
            "  -stp, --settoppriority          Gives the ORF transport agents the top priority.\r\n" +
            "  -o,   --outputORF               Prints the result in the form that ORF reads.";

        public static int Main(string[] args)
        {
            Parameters parameters = new Parameters();
            string errorMessage;

            // Bad arguments print the parser's message and the usage text, then exit with 1
            // without opening an Exchange session.
            if (!ParameterParser.Parse(args, parameters, out errorMessage))
            {
                Console.WriteLine(errorMessage);
                Console.WriteLine(USAGE);
                return 1;
            }

            // Help is answered before Application is created, so it works without Exchange.
            if (parameters.Actions == ToolActions.Help)
            {
                Console.WriteLine(USAGE);
                return 0;
            }

            List<string> items = new List<string>();
            List<string> sentences = new List<string>();
            // Stays false if Initialize or RunAction throws, so the error branch below prints the
            // exception's message.
            bool success = false;
            Application application = new Application();

            try
            {
                application.Initialize();
                success = RunAction(application, parameters.Actions, items, sentences, out errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                // Runs whether the action succeeded, failed or threw, so the Exchange session is
                // always released.
                application.Uninitialize();
                application.Dispose();
            }

            if (parameters.OutputForORF)
            {
                // The status line is written only in -o mode; plain output starts directly with
                // the result or error text.
                Console.WriteLine(success ? "OK" : "ERROR");
            }

            // A failure prints only errorMessage. A success prints items under -o and sentences
            // otherwise. For example, a failed -o install prints ERROR and then the message, and a
            // successful -o status prints OK and then three lines like name;True;False.
            foreach (string line in success ? (parameters.OutputForORF ? items : sentences) : new List<string> { errorMessage })
            {
                Console.WriteLine(line);
            }

            return success ? 0 : 1;
        }

        /// <summary>
        /// The default case also covers None.
        /// </summary>
        private static string DescribeRestart(ExchangeService service)
        {
            switch (service)
            {
                case ExchangeService.HubTransport:
                    return "Please restart the Microsoft Exchange Transport service.";
                case ExchangeService.FrontEndTransport:
                    return "Please restart the Microsoft Exchange Frontend Transport service.";
                case ExchangeService.Both:
                    return "Please restart the Microsoft Exchange Transport and Microsoft Exchange Frontend Transport services.";
                default:
                    return "No Exchange service needs a restart.";
            }
        }

        private static void AddAgentStatus(ORFAgentProperties props, List<string> items, List<string> sentences)
        {
            // String.Format renders the flags as True or False, giving lines such as
            // name;True;True.
            items.Add(String.Format("{0};{1};{2}", props.Identity, props.Installed, props.Enabled));
            sentences.Add(String.Format("{0}: {1}, {2}.", props.Identity, props.Installed ? "installed" : "not installed", props.Enabled ? "enabled" : "disabled"));
        }

        private static bool RunAction(Application application, ToolActions action, List<string> items, List<string> sentences, out string errorMessage)
        {
            // An action with no case here returns false. Help never arrives because Main returns
            // first.
            bool success = false;
            ExchangeService serviceToBeRestarted;
            List<string> addresses = new List<string>();
            errorMessage = string.Empty;

            switch (action)
            {
                case ToolActions.Install:
                    // The agents' DLLs ship beside the helper.
                    success = application.InstallORFAgent(Path.GetDirectoryName(typeof(Program).Assembly.Location), out errorMessage, out serviceToBeRestarted);
                    // The restart need is given as the enum name, for example Both. Lines are
                    // added even on failure, but Main then prints only errorMessage.
                    items.Add(serviceToBeRestarted.ToString());
                    sentences.Add("The ORF transport agents are installed and enabled. " + DescribeRestart(serviceToBeRestarted));
                    break;

                case ToolActions.Uninstall:
                    success = application.UninstallORFAgent(out errorMessage, out serviceToBeRestarted);
                    items.Add(serviceToBeRestarted.ToString());
                    sentences.Add("The ORF transport agents are uninstalled. " + DescribeRestart(serviceToBeRestarted));
                    break;

                case ToolActions.Status:
                    ORFAgentProperties smtpReceiveAgentProps, smtpEndReceiveAgentProps, routingAgentProps;
                    success = application.GetORFAgentStatus(out smtpReceiveAgentProps, out smtpEndReceiveAgentProps, out routingAgentProps, out errorMessage);
                    AddAgentStatus(smtpReceiveAgentProps, items, sentences);
                    AddAgentStatus(smtpEndReceiveAgentProps, items, sentences);
                    AddAgentStatus(routingAgentProps, items, sentences);
                    break;

                case ToolActions.GetReplayDirectoryPath:
                    string replayDirectoryPath;
                    success = application.GetReplayDirectoryPath(out replayDirectoryPath, out errorMessage);
                    items.Add(replayDirectoryPath);
                    sentences.Add("Replay directory: " + replayDirectoryPath);
                    break;

                case ToolActions.GetHealthMonitoringMailboxAddresses:
                case ToolActions.UpdateHealthMonitoringMailboxAddresses:
                    // Both actions read the addresses; only the update action stores them.
                    success = application.GetHealthMonitoringMailboxEmailAddresses(addresses, out errorMessage);

                    // The else branch also runs for a Get, and for an update whose read failed.
                    if (success && action == ToolActions.UpdateHealthMonitoringMailboxAddresses)
                    {
                        try
                        {
                            // Stored where the agents' ExchangeHealthCheckMailboxAddressLoader reads them.
                            ExchangeHealthCheckMailboxAddressManager.Save(addresses);
                            sentences.Add(String.Format("{0} Exchange Health Monitoring mailbox email address(es) stored for the ORF agents:", addresses.Count));
                        }
                        catch (RegistryIOError ex)
                        {
                            // A failed save turns the action into a failure; no header sentence is
                            // added, and Main prints only this message.
                            success = false;
                            errorMessage = ex.Message;
                        }
                    }
                    else
                    {
                        sentences.Add(String.Format("{0} Exchange Health Monitoring mailbox email address(es):", addresses.Count));
                    }

                    // Added after the header sentence, so the addresses are listed under it in
                    // both output forms.
                    items.AddRange(addresses);
                    sentences.AddRange(addresses);
                    break;

                case ToolActions.SetTopPriority:
                    success = application.SetTopPriority(out errorMessage);
                    sentences.Add("The ORF transport agents have the top priority.");
                    break;
            }

            return success;
        }
    }
}
