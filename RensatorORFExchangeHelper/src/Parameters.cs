/*
 * Parsed command-line options; the defaults (Help, no ORF output) hold until ParameterParser sets
 * them.
 */
namespace Rensator.ORF.ExchangeHelper
{
    internal sealed class Parameters
    {
        private ToolActions actions = ToolActions.Help;
        private bool outputForORF = false;
        
        public ToolActions Actions
        {
            get { return actions; }
            set { actions = value; }
        }

        public bool OutputForORF
        {
            get { return outputForORF; }
            set { outputForORF = value; }
        }
    }
}
