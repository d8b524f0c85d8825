/*
 * Exception for an unrecognized host process; DetectedServiceBinary carries the process file name
 * so the report can name it, and stays empty when not set.
 */
using System;

namespace Rensator.ORF.TransportAgents
{
    internal class VSUnknownHostServiceException : Exception
    {
        public string DetectedServiceBinary
        {
            get { return detectedServiceBinary; }
            set { detectedServiceBinary = value; }
        }

        private string detectedServiceBinary = string.Empty;

        public VSUnknownHostServiceException(string message)
            : base(message)
        {

        }
    }
}
