/*
 * Exercises the transport agents, their per-event property snapshots, the proxy that forwards them
 * to an external service, and the registry-driven runtime info. The constructor empties the test
 * registry subtrees before each test, so role keys and settings come only from what that test
 * writes. OrfServiceDouble stands in for the service: the proxy reaches it by name through
 * DispatchType, it records the method name and argument array of the last call, and it returns or
 * throws whatever Answer holds. Private agent methods that carry out an answer are driven directly
 * through CallPrivate.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using Rensator.ORF.TransportAgents;
using Xunit;

namespace Rensator.ORF.Tests
{
    public class TransportAgentTests
    {
        /// <summary>
        /// A two-line SMTP reply, which the tests expect to pass through untouched as the response
        /// text.
        /// </summary>
        private const string RESPONSE = "550-5.7.1 first\r\n550 5.7.1 last";

        public TransportAgentTests()
        {
            // xUnit builds a new instance per test, so each test starts with no role keys or
            // settings.
            TestEnvironment.SetRoles();
        }

        /// <summary>
        /// Plays the ORF service's side of ServerProxy: keeps what each call sent and gives the answer set.
        /// </summary>
        public class OrfServiceDouble
        {
            public string Method;
            public object[] Received;
            /// <summary>
            /// DBNull.Value is the default answer, and the proxy decodes it as no actions, the same
            /// as null.
            /// </summary>
            public object Answer = DBNull.Value;
            public byte[] MessageRead;
            public int ReadCount;

            private object Take(string method, object[] parameters)
            {
                Method = method;
                Received = parameters;
                // Setting Answer to an exception makes the call fail the way a service fault
                // would.
                if (Answer is Exception)
                {
                    throw (Exception)Answer;
                }
                return Answer;
            }

            public object EventBeforeArrival(object[] parameters) { return Take("EventBeforeArrival", parameters); }

            public object OutboundEmailEvent(object[] parameters) { return Take("OutboundEmailEvent", parameters); }

            public object ReportError(object[] parameters) { return Take("ReportError", parameters); }

            /// <summary>
            /// Reads the message through IStream and writes a rewritten one into the write stream.
            /// </summary>
            public object EventOnArrival(object[] parameters)
            {
                // Index 11 holds the read stream and index 12 the write stream. The proxy test
                // skips these two slots when it compares the arguments.
                IStream readStream = (IStream)parameters[11];
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                readStream.Stat(out stat, 0);
                // The size reported by Stat sizes the buffer, so the wrapper has to report the
                // full message length.
                MessageRead = new byte[stat.cbSize];
                // Eight bytes receive the count the wrapper writes, and only a 32-bit count is
                // read back from it.
                IntPtr count = Marshal.AllocHGlobal(8);
                try
                {
                    // Seeking to offset 0 from the start makes the read independent of where the
                    // stream was left.
                    readStream.Seek(0, 0, IntPtr.Zero);
                    readStream.Read(MessageRead, MessageRead.Length, count);
                    ReadCount = Marshal.ReadInt32(count);
                }
                finally
                {
                    Marshal.FreeHGlobal(count);
                }

                byte[] rewritten = Encoding.ASCII.GetBytes("Subject: rewritten\r\n\r\nnew\r\n");
                ((IStream)parameters[12]).Write(rewritten, rewritten.Length, IntPtr.Zero);
                // Take runs after the streams are used, so a throwing Answer still leaves
                // MessageRead filled.
                return Take("EventOnArrival", parameters);
            }
        }

        private static ServerProxy Proxy(OrfServiceDouble service)
        {
            return new ServerProxy(new DispatchType(typeof(OrfServiceDouble)), service);
        }

        private static string Mime(MailItem mail)
        {
            return Encoding.ASCII.GetString(TestEnvironment.ReadAll(mail.GetMimeReadStream()));
        }

        [Fact]
        public void AgentsLetMailThroughUntouchedWhileTheOrfServiceIsNotRunning()
        {
            // No service runs in the test process, so the agents must leave both the command and
            // the message untouched.
            SmtpServer server = new SmtpServer();
            server.AcceptedDomains.Add(new AcceptedDomain("example.com", true));
            VSSmtpReceiveAgentFactory receiveFactory = new VSSmtpReceiveAgentFactory();
            VSRoutingAgentFactory routingFactory = new VSRoutingAgentFactory();
            SmtpReceiveAgent receiveAgent = receiveFactory.CreateAgent(server);
            RoutingAgent routingAgent = routingFactory.CreateAgent(server);
            SmtpSession session = TestEnvironment.Session(AuthenticationSource.Anonymous);
            MailItem mail = TestEnvironment.Mail("alice@example.org", "bob@example.com", "carol@partner.net");

            ReceiveCommandEventSource commandSource = new ReceiveCommandEventSource();
            // Raising RCPT for an outside recipient, then end of data, then routing exercises
            // every agent event once.
            receiveAgent.RaiseRcptCommand(commandSource, new RcptCommandEventArgs(session, mail, new RoutingAddress("carol@partner.net")));
            ReceiveMessageEventSource messageSource = new ReceiveMessageEventSource();
            receiveAgent.RaiseEndOfData(messageSource, new EndOfDataEventArgs(session, mail));
            routingAgent.RaiseRoutedMessage(new RoutedMessageEventSource(), new QueuedMessageEventArgs(mail));
            receiveFactory.Close();
            routingFactory.Close();

            Assert.Null(commandSource.Rejection);
            Assert.False(commandSource.Disconnected);
            Assert.Null(messageSource.Rejection);
            Assert.False(messageSource.Disconnected);
            Assert.Equal(TestEnvironment.MIME, Mime(mail));
            // Recipient order and the outside address survive routing, with nothing dropped or
            // rewritten.
            Assert.Equal(new[] { "bob@example.com", "carol@partner.net" }, mail.Recipients.Select(r => r.Address.ToString()));
        }

        [Theory]
        [InlineData(AuthenticationSource.Anonymous)]
        [InlineData(AuthenticationSource.Organization)]
        [InlineData(AuthenticationSource.Partner)]
        public void BeforeArrivalPropertiesComeFromTheRcptCommand(AuthenticationSource authenticationSource)
        {
            // An empty sender, as on bounces, is kept as an empty string rather than null.
            MailItem mail = TestEnvironment.Mail("", "bob@example.com");
            BeforeArrivalEventProperties props = new BeforeArrivalEventProperties(
                new RcptCommandEventArgs(TestEnvironment.Session(authenticationSource), mail, new RoutingAddress("bob@example.com")));

            Assert.Equal(string.Empty, props.EnvelopeSender);
            Assert.Equal("bob@example.com", props.EnvelopeRecipient);
            // The loopback endpoint from TestEnvironment.Session shows up in its dotted form.
            Assert.Equal("127.0.0.1", props.RemoteIP);
            Assert.Equal("mail.example.net", props.HELODomain);
            Assert.True(props.IsAntiSpamBypass);
            // Each tested source maps to the member with the same name in the property's own enum.
            Assert.Equal(authenticationSource.ToString(), props.Authentication.ToString());
        }

        [Fact]
        public void EventPropertiesRefuseAnotherEventOrAnUnknownAuthenticationSource()
        {
            MailItem mail = TestEnvironment.Mail("alice@example.org", "bob@example.com");
            SmtpSession session = TestEnvironment.Session(AuthenticationSource.Anonymous);

            Assert.Throws<ArgumentException>(() => new BeforeArrivalEventProperties(new EndOfDataEventArgs(session, mail)));
            Assert.Throws<ArgumentException>(() => new OnArrivalEventProperties(new RcptCommandEventArgs(session, mail, new RoutingAddress("bob@example.com"))));
            // 99 lies outside the authentication enum, so the mapping finds no match and the
            // agent's own exception is expected.
            Assert.Throws<VSAgentException>(() => new OnArrivalEventProperties(new EndOfDataEventArgs(TestEnvironment.Session((AuthenticationSource)99), mail)));
        }

        [Fact]
        public void OnArrivalPropertiesComeFromTheMessage()
        {
            MailItem mail = TestEnvironment.Mail("", "bob@example.com", "carol@partner.net");

            using (OnArrivalEventProperties props = new OnArrivalEventProperties(new EndOfDataEventArgs(TestEnvironment.Session(AuthenticationSource.Organization), mail)))
            {
                Assert.Equal(string.Empty, props.EnvelopeSender);
                Assert.Equal(new[] { "bob@example.com", "carol@partner.net" }, props.EnvelopeRecipients);
                Assert.Equal("<1@example.org>", props.MessageID);
                Assert.Equal("Quarterly figures", props.EmailSubject);
                // The size is the byte count of the ASCII message, which equals the string length.
                Assert.Equal((ulong)TestEnvironment.MIME.Length, props.EmailSizeBytes);
                Assert.Equal(TestEnvironment.MIME, Encoding.ASCII.GetString(TestEnvironment.ReadAll(props.EmailReadStream)));
                // The write stream starts empty, and the service fills it only when it rewrites
                // the message.
                Assert.Equal(0, props.EmailWriteStream.Length);
            }
        }

        [Fact]
        public void OutboundRecipientsLeaveOutDomainsAcceptedInsideTheOrganisation()
        {
            SmtpServer server = new SmtpServer();
            server.AcceptedDomains.Add(new AcceptedDomain("example.com", true));
            // partner.net is accepted but not inside the organisation, so its recipients still
            // count as outbound.
            server.AcceptedDomains.Add(new AcceptedDomain("partner.net", false));
            // The mixed case in EXAMPLE.com checks that domain matching ignores case.
            MailItem mail = TestEnvironment.Mail("", "bob@EXAMPLE.com", "carol@partner.net", "dave@elsewhere.org");

            OutboundEventProperties props = new OutboundEventProperties(server, new QueuedMessageEventArgs(mail));

            // Only bob, at the in-organisation domain, is dropped from the outbound list.
            Assert.Equal(new[] { "carol@partner.net", "dave@elsewhere.org" }, props.OutboundEnvelopeRecipients);
            Assert.Equal(string.Empty, props.EnvelopeSender);
            Assert.Equal("Quarterly figures", props.EmailSubject);
        }

        [Fact]
        public void ServerProxySendsEachCallAsOneArray()
        {
            OrfServiceDouble service = new OrfServiceDouble();
            ServerProxy proxy = Proxy(service);
            SmtpSession session = TestEnvironment.Session(AuthenticationSource.Anonymous);
            MailItem mail = TestEnvironment.Mail("alice@example.org", "bob@example.com", "carol@partner.net");

            Assert.Null(proxy.EventBeforeArrival(new BeforeArrivalEventProperties(new RcptCommandEventArgs(session, mail, new RoutingAddress("bob@example.com")))));
            // In the before-arrival call the HELO domain comes before the remote IP, which is the
            // reverse of the on-arrival order below.
            Assert.Equal(new object[] { "5", true, "MSEXCHANGE", "mail.example.net", "127.0.0.1", 0, true, "alice@example.org", "bob@example.com" }, service.Received);

            using (OnArrivalEventProperties props = new OnArrivalEventProperties(new EndOfDataEventArgs(session, mail)))
            {
                proxy.EventOnArrival(props);
            }
            // Take(11) and Skip(13) step over the two stream slots at indexes 11 and 12, and the
            // recipients follow from index 13.
            Assert.Equal(new object[] { "5", true, "MSEXCHANGE", "127.0.0.1", "mail.example.net", "alice@example.org", 0, true,
                                        "<1@example.org>", "Quarterly figures", (ulong)TestEnvironment.MIME.Length }, service.Received.Take(11));
            Assert.Equal(new object[] { "bob@example.com", "carol@partner.net" }, service.Received.Skip(13));

            // A server with no accepted domains makes every recipient outbound.
            proxy.EventOutbound(new OutboundEventProperties(new SmtpServer(), new QueuedMessageEventArgs(mail)));
            Assert.Equal("OutboundEmailEvent", service.Method);
            Assert.Equal(new object[] { "5", true, "MSEXCHANGE", "", "Quarterly figures", "alice@example.org", "bob@example.com", "carol@partner.net" }, service.Received);

            // Null arguments are passed as empty strings, and the recipient list is appended after
            // the fixed fields.
            proxy.ReportError(EventSeverity.Warning, InvokingEvent.Outbound, null, "helo", null, null, null, new[] { "bob@example.com" }.ToList(), "failed");
            Assert.Equal(new object[] { true, true, 3, "MSEXCHANGE", "", "helo", "", "", "failed", "", "bob@example.com" }, service.Received);
        }

        [Fact]
        public void ServerProxyDecodesTheServiceAnswer()
        {
            OrfServiceDouble service = new OrfServiceDouble();
            ServerProxy proxy = Proxy(service);
            BeforeArrivalEventProperties props = new BeforeArrivalEventProperties(new RcptCommandEventArgs(
                TestEnvironment.Session(AuthenticationSource.Anonymous), TestEnvironment.Mail("alice@example.org"), new RoutingAddress("bob@example.com")));

            // The answer decodes by position: reject flag, code, response text, close flag,
            // rewrite-email flag, a slot no assertion looks at, rewrite-recipients flag, then the
            // new recipients. The int 554 comes back as 554u in SmtpResponseCode.
            service.Answer = new object[] { true, 554, RESPONSE, true, false, "not read", true, "x@example.com", "y@example.com" };
            Actions actions = proxy.EventBeforeArrival(props);
            Assert.True(actions.RejectCommand);
            Assert.Equal(554u, actions.SmtpResponseCode);
            Assert.Equal(RESPONSE, actions.SmtpResponseText);
            Assert.True(actions.CloseConnectionOnRejection);
            Assert.False(actions.RewriteEmail);
            Assert.True(actions.RewriteRecipientList);
            Assert.Equal(new[] { "x@example.com", "y@example.com" }, actions.NewRecipientList);

            // Both DBNull and null answers mean the service asks for nothing, so the proxy returns
            // null.
            service.Answer = DBNull.Value;
            Assert.Null(proxy.EventBeforeArrival(props));
            service.Answer = null;
            Assert.Null(proxy.EventBeforeArrival(props));

            service.Answer = "unexpected";
            // An answer that is not an array is refused, and the exception message names the type
            // that was received.
            Assert.Contains("System.String", Assert.Throws<VSAgentException>(() => proxy.EventBeforeArrival(props)).Message);

            service.Answer = new InvalidOperationException("service failure");
            // A fault inside the service reaches the caller as VSAgentException rather than as the
            // original exception.
            Assert.Throws<VSAgentException>(() => proxy.EventBeforeArrival(props));
        }

        [Fact]
        public void ComIStreamWrapperLetsTheServiceReadAndRewriteTheMessage()
        {
            OrfServiceDouble service = new OrfServiceDouble();
            // Only the rewrite-email flag is set. The recipient flag is false, so no list follows
            // it.
            service.Answer = new object[] { false, 250, "", false, true, null, false };
            MailItem mail = TestEnvironment.Mail("alice@example.org", "bob@example.com");

            using (OnArrivalEventProperties props = new OnArrivalEventProperties(new EndOfDataEventArgs(TestEnvironment.Session(AuthenticationSource.Anonymous), mail)))
            {
                Assert.True(Proxy(service).EventOnArrival(props).RewriteEmail);
                Assert.Equal(TestEnvironment.MIME, Encoding.ASCII.GetString(service.MessageRead));
                // ReadCount shows that a single Read returned the whole message.
                Assert.Equal(TestEnvironment.MIME.Length, service.ReadCount);
                // The bytes the service wrote land in the agent's write stream, which is a
                // MemoryStream here.
                Assert.Equal("Subject: rewritten\r\n\r\nnew\r\n", Encoding.ASCII.GetString(((MemoryStream)props.EmailWriteStream).ToArray()));
            }
        }

        [Fact]
        public void ReceiveAgentCarriesOutTheServiceAnswer()
        {
            SmtpReceiveAgent agent = new VSSmtpReceiveAgentFactory().CreateAgent(new SmtpServer());
            MailItem mail = TestEnvironment.Mail("alice@example.org", "bob@example.com");
            EndOfDataEventArgs endOfData = new EndOfDataEventArgs(TestEnvironment.Session(AuthenticationSource.Anonymous), mail);
            MemoryStream newMessage = new MemoryStream(Encoding.ASCII.GetBytes("Subject: new\r\n\r\nnew\r\n"));
            // The position is left at the end, yet the rewrite expected below yields the whole
            // content. The agent therefore must not copy from the current position.
            newMessage.Seek(0, SeekOrigin.End);

            ReceiveCommandEventSource commandSource = new ReceiveCommandEventSource();
            // A rejection that also asks to close keeps the response text as given and drops the
            // session.
            TestEnvironment.CallPrivate(agent, "ExecuteActionsBeforeArrival", commandSource,
                new Actions { RejectCommand = true, SmtpResponseText = RESPONSE, CloseConnectionOnRejection = true });
            Assert.Equal(RESPONSE, commandSource.Rejection.Value.ToString());
            Assert.True(commandSource.Disconnected);

            // A rejected message is neither rewritten nor redirected.
            ReceiveMessageEventSource rejectedSource = new ReceiveMessageEventSource();
            TestEnvironment.CallPrivate(agent, "ExecuteActionsOnArrival", rejectedSource, endOfData, newMessage,
                new Actions { RejectCommand = true, SmtpResponseText = "554 5.7.1 spam", RewriteEmail = true });
            // The status code is read from the start of the response text, giving "554".
            Assert.Equal("554", rejectedSource.Rejection.Value.StatusCode);
            Assert.False(rejectedSource.Disconnected);
            // Because the message is rejected, RewriteEmail is ignored and the original MIME is
            // kept.
            Assert.Equal(TestEnvironment.MIME, Mime(mail));

            Actions rewrite = new Actions { RewriteEmail = true, RewriteRecipientList = true };
            rewrite.NewRecipientList.Add("x@example.com");
            ReceiveMessageEventSource messageSource = new ReceiveMessageEventSource();
            // Without a rejection both rewrites apply: newMessage replaces the MIME and the new
            // list replaces the recipients.
            TestEnvironment.CallPrivate(agent, "ExecuteActionsOnArrival", messageSource, endOfData, newMessage, rewrite);
            Assert.Null(messageSource.Rejection);
            Assert.Equal("Subject: new\r\n\r\nnew\r\n", Mime(mail));
            Assert.Equal(new[] { "x@example.com" }, mail.Recipients.Select(r => r.Address.ToString()));

            // Rejection text that has no leading status code is expected to be refused.
            Assert.Throws<VSAgentException>(() => TestEnvironment.CallPrivate(agent, "ExecuteActionsBeforeArrival", commandSource,
                new Actions { RejectCommand = true, SmtpResponseText = "rejected" }));
            // Asking to rewrite recipients with an empty new list is refused as well.
            Assert.Throws<VSAgentException>(() => TestEnvironment.CallPrivate(agent, "ExecuteActionsOnArrival", messageSource, endOfData, newMessage,
                new Actions { RewriteRecipientList = true }));
        }

        [Theory]
        [InlineData("FrontendTransportRole,HubTransportRole,EdgeTransportRole", "Hybrid")]
        [InlineData("FrontendTransportRole,EdgeTransportRole", "ClientAccessServerRole")]
        [InlineData("HubTransportRole", "MailboxServerRole")]
        [InlineData("EdgeTransportRole", "EdgeTransportServerRole")]
        [InlineData("", "None")]
        public void InstallationTypeFollowsTheV15RoleKeys(string roles, string expected)
        {
            // RemoveEmptyEntries turns "" into no roles at all, which gives None. Frontend, Hub
            // and Edge together give Hybrid, while Frontend with Edge gives
            // ClientAccessServerRole.
            TestEnvironment.SetRoles(roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(expected, Exchange2013InstallationInfo.GetInstallationType().ToString());
        }

        [Fact]
        public void RuntimeInfoKnowsTheHealthProbeAddressesUnderExchange2013()
        {
            TestEnvironment.SetRoles("HubTransportRole");
            // A 64-bit process sees the 32-bit registry view under Wow6432Node, so the key is
            // written where the agent reads it in either bitness.
            string mailboxKey = (IntPtr.Size >= 8) ? @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes" : @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(mailboxKey))
            {
                key.SetValue("Addresses", new[] { "HealthMailbox1@example.com" }, RegistryValueKind.MultiString);
            }

            // The constructor is non-public, and passing true lets Activator call it so that it
            // reads the registry state set above.
            AgentRuntimeInfo info = (AgentRuntimeInfo)Activator.CreateInstance(typeof(AgentRuntimeInfo), true);

            Assert.True(info.IsExchange2013InstallationTypeAvailable);
            Assert.Equal(Exchange2013InstallationType.MailboxServerRole, info.Exchange2013InstallationType);
            Assert.True(info.AreExchangeHealthCheckMailboxAddressesAvailable);
            // Matching ignores case in both the local part and the domain.
            Assert.True(info.IsKnownHealthProbeAddress("healthmailbox1@EXAMPLE.com"));
            // This address is not in the registry list, yet it still counts as a probe.
            Assert.True(info.IsKnownHealthProbeAddress("maildeliveryprobe@MailDeliveryProbe.com"));
            Assert.False(info.IsKnownHealthProbeAddress("bob@example.com"));

            TestEnvironment.SetRoles();
            // With no role keys left, a fresh instance reports the installation type as
            // unavailable.
            Assert.False(((AgentRuntimeInfo)Activator.CreateInstance(typeof(AgentRuntimeInfo), true)).IsExchange2013InstallationTypeAvailable);
        }

        [Theory]
        [InlineData("1000", 1000u)]
        [InlineData("not a number", 50u * 1024 * 1024)]
        public void ReceiveFactoryTakesItsSizeLimitFromTheRegistry(string value, uint expected)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rensator"))
            {
                key.SetValue("MaxEmailSizeBytes", value);
            }

            // The factory reads MaxEmailSizeBytes when it is constructed. An unparsable value
            // falls back to 50 * 1024 * 1024 = 52428800 bytes.
            object limit = typeof(VSSmtpReceiveAgentFactory).GetField("maxEmailSizeBytes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                                             .GetValue(new VSSmtpReceiveAgentFactory());

            // Assert.Equal on object compares the boxed values, so the field must hold a uint for
            // this to pass.
            Assert.Equal(expected, limit);
        }

        [Fact]
        public void HardInitializationErrorsGoToTheEventLogWhileTheServiceIsNotRunning()
        {
            // A GUID in the text lets this entry be told apart from others in the shared log
            // folder.
            string message = "Initialization failed " + Guid.NewGuid();

            ErrorReporter.ReportHardInitializationError(EventSeverity.Warning, message);

            // The local event log stores entries as text files under the folder set in
            // TestEnvironment, and exactly one of them must hold this message.
            string entry = Directory.GetFiles(Path.Combine(TestEnvironment.Root, "eventlog"), "*.log", SearchOption.AllDirectories)
                                    .Select(File.ReadAllText).Single(text => text.Contains(message));
            Assert.Contains("Source: Rensator Exchange Agent", entry);
            // 2 is the numeric value of EventLogEntryType.Warning.
            Assert.Contains("EntryType: 2", entry);
        }
    }
}
