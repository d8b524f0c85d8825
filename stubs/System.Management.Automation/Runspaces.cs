// Stand-in for Windows PowerShell 5.1's runspace API (System.Management.Automation.Runspaces): only the
// members that the Exchange helper calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class InvalidRunspaceStateException : Exception
    {
        public InvalidRunspaceStateException(string message) : base(message)
        { }
    }

    public class InitialSessionState
    {
        private ExchangeManagementSnapIn exchangeSnapIn;

        private InitialSessionState()
        { }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        internal ExchangeManagementSnapIn ExchangeSnapIn { get { return exchangeSnapIn; } }

        /// <summary>
        /// Only Exchange's management snap-in is known, and only where the stand-in's Exchange state folder exists.
        /// </summary>
        public void ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            // Each call replaces the single snap-in kept, and a failed import leaves none;
            // PowerShell's session state keeps every snap-in it imported.
            exchangeSnapIn = ExchangeManagementSnapIn.Load(name);

            if (exchangeSnapIn == null)
            {
                throw new PSArgumentException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", name));
            }
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState);
        }
    }

    public sealed class Runspace : IDisposable
    {
        private readonly InitialSessionState initialSessionState;
        private bool isOpened;

        internal Runspace(InitialSessionState initialSessionState)
        {
            this.initialSessionState = initialSessionState;
        }

        internal bool IsOpened { get { return isOpened; } }

        public void Open()
        {
            // A closed runspace can be opened again here; PowerShell's cannot.
            isOpened = true;
        }

        public void Close()
        {
            isOpened = false;
        }

        public void Dispose()
        {
            Close();
        }

        internal Collection<PSObject> Invoke(string commandName, Dictionary<string, object> parameters, PSDataCollection<ErrorRecord> errors)
        {
            ExchangeManagementSnapIn snapIn = initialSessionState.ExchangeSnapIn;

            if ((snapIn == null) || !snapIn.HasCommand(commandName))
            {
                throw new CommandNotFoundException(string.Format("The term '{0}' is not recognized as the name of a cmdlet.", commandName));
            }

            return snapIn.Invoke(commandName, parameters, errors);
        }
    }
}
