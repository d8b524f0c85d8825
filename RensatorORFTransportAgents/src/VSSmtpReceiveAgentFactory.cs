/*
 * SMTP receive agent factory that reads the email size limit from the registry and captures the
 * shared AgentRuntimeInfo once, at construction. It passes both to every VSSmtpReceiveAgent it
 * creates, so a registry change takes effect only when Exchange creates a new factory.
 */
using System;
using System.Security.Permissions;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;
using Microsoft.Win32;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class VSSmtpReceiveAgentFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// 1 × 1024 × 1024 × 50 = 52,428,800 bytes.
        /// </summary>
        private const uint DEFAULT_MAX_EMAIL_SIZE_BYTES = 1 * 1024 * 1024 * 50; // 50 MB

        private uint maxEmailSizeBytes = DEFAULT_MAX_EMAIL_SIZE_BYTES;
        private AgentRuntimeInfo runtimeInfo;

        /// <summary>
        /// Reads MaxEmailSizeBytes as text so that both string and numeric registry values work. A
        /// missing key or value, text that is not an unsigned 32-bit number, or 0 all give the
        /// default.
        /// </summary>
        private static uint GetEmailSizeLimitation()
        {
            uint value = 0;

            using (RegistryKey vsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rensator", false))
            {
                if (vsKey != null)
                {
                    object objValue = vsKey.GetValue("MaxEmailSizeBytes");

                    if (objValue != null)
                    {
                        UInt32.TryParse(objValue.ToString(), out value);
                    }
                }
            }

            if (value == 0)
            {
                value = DEFAULT_MAX_EMAIL_SIZE_BYTES;
            }

            return value;
        }

        public VSSmtpReceiveAgentFactory()
        {
            maxEmailSizeBytes = VSSmtpReceiveAgentFactory.GetEmailSizeLimitation();
            runtimeInfo = AgentRuntimeInfo.Instance;
        }

        public override void Close()
        {
            base.Close();
        }

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new VSSmtpReceiveAgent(server, runtimeInfo, maxEmailSizeBytes);
        }        
    }
}
