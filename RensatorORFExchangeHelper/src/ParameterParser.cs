/*
 * Turns command-line arguments into a Parameters object made of an optional output-for-ORF switch
 * and one action switch. Each switch may be written with a -, -- or / prefix, in any case, in its
 * long or short form.
 */
using System.Text.RegularExpressions;


namespace Rensator.ORF.ExchangeHelper
{
    internal sealed class ParameterParser
    {
        /// <summary>
        /// Returns true with Help when there are no arguments. If the first argument is the ORF
        /// switch, the action is read from the second; otherwise the first argument is the action
        /// and the second may be the ORF switch. Any later arguments are ignored. Example: "/o
        /// -install" and "--INSTALL -outputORF" both give Install with OutputForORF true, while
        /// "-o" alone fails.
        /// </summary>
        public static bool Parse(string[] args, Parameters parameters, out string errorMessage)
        {
            errorMessage = "";
            bool parseResult = false;
            parameters.OutputForORF = false;

            if (args.Length == 0)
            {
                parameters.Actions = ToolActions.Help;
                return true;
            }

            int nextArgIndex = 0;

            if (Regex.IsMatch(args[0], "^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase))
            {
                parameters.OutputForORF = true;
                nextArgIndex = 1;
            }
            else
            {
                if (args.Length >= 2)
                {
                    // Here the ORF switch may come after the action, so the second argument is
                    // tested without moving the index.
                    parameters.OutputForORF = Regex.IsMatch(args[1], "^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase);
                }
            }

            if (nextArgIndex >= args.Length)
            {
                errorMessage = "Missing or invalid parameters.";
                return false;
            }

            // The action patterns are anchored and do not overlap, so at most one of these
            // independent ifs matches.
            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(help|h)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.Help;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(install|i)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.Install;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(uninstall|u)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.Uninstall;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(status|s)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.Status;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(getreplaydirectory|gr)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.GetReplayDirectoryPath;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(gethealthmonitoring|ghm)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.GetHealthMonitoringMailboxAddresses;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(updatehealthmonitoring|uhm)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.UpdateHealthMonitoringMailboxAddresses;
            }

            if (Regex.IsMatch(args[nextArgIndex], "^((--?)|/)(settoppriority|stp)$", RegexOptions.IgnoreCase))
            {
                parseResult = true;
                parameters.Actions = ToolActions.SetTopPriority;
            }

            if (!parseResult)
            {
                errorMessage = "Missing or invalid parameters.";
            }

            // The result depends only on errorMessage, which is empty exactly when an action
            // pattern matched.
            return (errorMessage == string.Empty);
        }
    }
}
