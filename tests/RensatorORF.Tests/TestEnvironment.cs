/*
 * Gives the tests one isolated Mono registry and event log under a per-run temporary folder, plus
 * builders for SMTP sessions and mail items that share one fixed MIME message. The static
 * constructor sets the environment variables on first use of the class, which the test class
 * constructor triggers through SetRoles before any registry access. CallPrivate and DispatchType
 * let tests reach non-public agent methods and let the proxy call a plain managed object by method
 * name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using Xunit;

// The tests share the process's registry, environment and console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensator.ORF.Tests
{
    /// <summary>
    /// Points Mono's registry and Event Log at a fresh temporary folder before any test reads them.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// A new GUID per process keeps separate runs from sharing registry or event log files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "rensator-orf-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The Subject header is folded onto a second line that starts with a space, and tests
        /// expect it read back as "Quarterly figures". Being ASCII, the message's byte size equals
        /// its Length.
        /// </summary>
        public const string MIME =
            "From: alice@example.org\r\nSubject: Quarterly\r\n figures\r\nMessage-ID: <1@example.org>\r\n\r\nHello\r\n";

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
        }

        /// <summary>
        /// Empties the test registry, then creates the Exchange v15 role keys named.
        /// </summary>
        public static void SetRoles(params string[] roles)
        {
            foreach (string key in new[] { @"SOFTWARE\Microsoft", @"SOFTWARE\Rensator", @"SOFTWARE\Wow6432Node" })
            {
                // Passing false turns a missing key, as on the first run, into a no-op rather than
                // an error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            foreach (string role in roles)
            {
                // CreateSubKey returns an open key, and closing it at once leaves only the key
                // itself behind.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\" + role).Close();
            }
        }

        public static SmtpSession Session(AuthenticationSource authenticationSource)
        {
            return new SmtpSession(new IPEndPoint(IPAddress.Loopback, 2525), "mail.example.net", authenticationSource, true);
        }

        public static MailItem Mail(string sender, params string[] recipients)
        {
            // ASCII gives one byte per character, so the mail's size matches MIME.Length.
            return new MailItem(new RoutingAddress(sender), recipients.Select(r => new RoutingAddress(r)), Encoding.ASCII.GetBytes(MIME));
        }

        public static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public static object CallPrivate(object target, string methodName, params object[] args)
        {
            try
            {
                // Invoke wraps whatever the method throws in TargetInvocationException. Rethrowing
                // the inner exception lets Assert.Throws see the agent's own exception type.
                return target.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    /// <summary>
    /// Finds a method by name alone, as IDispatch does, so that ServerProxy reaches a managed object.
    /// </summary>
    internal sealed class DispatchType : TypeDelegator
    {
        public DispatchType(Type type) : base(type)
        { }

        public override object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args,
                                            ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
        {
            // Adding Public and Instance lets a call that names only the method still bind to the
            // public instance methods of the wrapped type.
            return base.InvokeMember(name, invokeAttr | BindingFlags.Public | BindingFlags.Instance, binder, target, args, modifiers, culture, namedParameters);
        }
    }
}
