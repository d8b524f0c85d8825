/*
 * Holds one agent's reported status; its defaults (empty identity, not installed, not enabled) are
 * what GetORFAgentStatus returns for any agent it does not query.
 */
namespace Rensator.ORF.ExchangeHelper
{
    internal sealed class ORFAgentProperties
    {
        private string identity = string.Empty;
        private bool installed = false;
        private bool enabled = false;

        public string Identity
        {
            get { return identity; }
            set { identity = value; }
        }

        public bool Installed
        {
            get { return installed; }
            set { installed = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        
    }
}
