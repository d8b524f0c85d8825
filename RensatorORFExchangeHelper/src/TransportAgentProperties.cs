/*
 * Holds the identity and enabled flag that GetTransportAgent copies from one Get-TransportAgent
 * result; a new instance has an empty identity and is disabled.
 */
namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// A transport agent as Exchange reports it.
    /// </summary>
    internal sealed class TransportAgentProperties
    {
        private string identity = string.Empty;
        private bool enabled = false;

        public string Identity
        {
            get { return identity; }
            set { identity = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
    }
}
