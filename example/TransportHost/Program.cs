// Does Exchange's part for the ORF transport agents, as a short example: Exchange itself runs nowhere
// here. It loads orftagent.dll, creates the factories by the names that the helper registers, creates
// one agent from each and raises their events for one message, then prints what the agents did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Rensator.ORF.TransportHost
{
    internal static class Program
    {
        /// <summary>
        /// Copies the whole MIME stream into a byte array, so the message as it stands after the
        /// agents ran can be compared byte for byte with the file read at the start; both streams
        /// are disposed on return.
        /// </summary>
        private static byte[] ReadMime(MailItem mailItem)
        {
            using (Stream mimeStream = mailItem.GetMimeReadStream())
            using (MemoryStream copy = new MemoryStream())
            {
                mimeStream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private static string Describe(SmtpResponse? rejection)
        {
            // Line breaks inside a multi-line response become " | ", so each result stays on one
            // console line.
            return rejection.HasValue ? "rejected: " + rejection.Value.ToString().Replace("\r\n", " | ") : "accepted";
        }

        public static int Main(string[] args)
        {
            // Everything before --accepted is the envelope: the file, the sender, then the
            // recipients. For example, a.eml "" x@y --accepted y gives the envelope [a.eml, "",
            // x@y] and the accepted domain y.
            int acceptedIndex = Array.IndexOf(args, "--accepted");
            string[] envelope = (acceptedIndex < 0) ? args : args.Take(acceptedIndex).ToArray();

            // At least one recipient is required; an empty sender is allowed, which the usage text
            // shows as <>.
            if (envelope.Length < 3)
            {
                Console.WriteLine("Usage: TransportHost <message.eml> <sender, empty for <>> <recipient>... [--accepted <domain inside the organisation>...]");
                return 1;
            }

            // Exchange creates the factories by the type names given at install time.
            Assembly agents = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "orftagent.dll"));
            // GetType with true throws when the type is missing, so a wrong factory name fails
            // here and not later on a null.
            SmtpReceiveAgentFactory receiveFactory = (SmtpReceiveAgentFactory)Activator.CreateInstance(agents.GetType("Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory", true));
            RoutingAgentFactory routingFactory = (RoutingAgentFactory)Activator.CreateInstance(agents.GetType("Rensator.ORF.TransportAgents.VSRoutingAgentFactory", true));

            SmtpServer server = new SmtpServer();
            foreach (string domain in (acceptedIndex < 0) ? new string[0] : args.Skip(acceptedIndex + 1))
            {
                server.AcceptedDomains.Add(new AcceptedDomain(domain, true));
            }

            // The accepted domains are added before the agents are created, so an agent that reads
            // them when it is created already sees them.
            SmtpReceiveAgent receiveAgent = receiveFactory.CreateAgent(server);
            RoutingAgent routingAgent = routingFactory.CreateAgent(server);
            SmtpSession session = new SmtpSession(new IPEndPoint(IPAddress.Loopback, 25), "localhost", AuthenticationSource.Anonymous, false);
            byte[] originalMime = File.ReadAllBytes(envelope[0]);
            // The item starts with no recipients; only those the receive agent doesn't reject are
            // added in the loop below.
            MailItem mailItem = new MailItem(new RoutingAddress(envelope[1]), new RoutingAddress[0], originalMime);
            bool disconnected = false;

            foreach (string recipient in envelope.Skip(2))
            {
                // Each recipient gets a fresh event source, so one RCPT's rejection or disconnect
                // doesn't carry over to the next.
                ReceiveCommandEventSource commandSource = new ReceiveCommandEventSource();
                receiveAgent.RaiseRcptCommand(commandSource, new RcptCommandEventArgs(session, mailItem, new RoutingAddress(recipient)));
                Console.WriteLine("RCPT TO:<{0}> {1}{2}", recipient, Describe(commandSource.Rejection), commandSource.Disconnected ? ", disconnected" : "");

                if (!commandSource.Rejection.HasValue)
                {
                    mailItem.Recipients.Add(new RoutingAddress(recipient));
                }
                // A disconnect ends the RCPT loop, even right after an accepted recipient, and it
                // also skips the end-of-data step.
                disconnected = commandSource.Disconnected;
                if (disconnected)
                {
                    break;
                }
            }

            // End of data is raised only while still connected and with at least one accepted
            // recipient; otherwise nothing counts as received.
            if (!disconnected && mailItem.Recipients.Count > 0)
            {
                ReceiveMessageEventSource messageSource = new ReceiveMessageEventSource();
                receiveAgent.RaiseEndOfData(messageSource, new EndOfDataEventArgs(session, mailItem));
                Console.WriteLine("Message {0}{1}", Describe(messageSource.Rejection), messageSource.Disconnected ? ", disconnected" : "");

                if (!messageSource.Rejection.HasValue)
                {
                    byte[] finalMime = ReadMime(mailItem);
                    // Byte equality with the original file tells whether an agent rewrote the
                    // MIME; the chosen format string shows the final length in both cases.
                    Console.WriteLine(finalMime.SequenceEqual(originalMime) ? "Message not rewritten ({0} bytes)" : "Message rewritten, new size {0} bytes", finalMime.Length);

                    // The recipients are printed after the routed event, so any change made there
                    // shows in the output.
                    routingAgent.RaiseRoutedMessage(new RoutedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
                    Console.WriteLine("Final recipients: {0}", string.Join(", ", mailItem.Recipients.Select(r => r.Address.ToString())));
                }
            }
            else
            {
                Console.WriteLine("No message was received.");
            }

            // The exit code is 0 whatever the agents decided; only a usage error returns 1.
            receiveFactory.Close();
            routingFactory.Close();
            return 0;
        }
    }
}
