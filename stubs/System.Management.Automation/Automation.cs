// Stand-in for Windows PowerShell 5.1's hosting API (System.Management.Automation): only the members that
// the Exchange helper calls. Commands run in the stand-in's Exchange management snap-in.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        { }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message)
        { }
    }

    public class PSArgumentException : RuntimeException
    {
        public PSArgumentException(string message) : base(message)
        { }
    }

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message)
        { }
    }

    public class ErrorRecord
    {
        private readonly Exception exception;

        internal ErrorRecord(Exception exception)
        {
            this.exception = exception;
        }

        public override string ToString()
        {
            return exception.Message;
        }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class PSDataStreams
    {
        private readonly PSDataCollection<ErrorRecord> error = new PSDataCollection<ErrorRecord>();

        public PSDataCollection<ErrorRecord> Error { get { return error; } }
    }

    public abstract class PSPropertyInfo
    {
        public abstract string Name { get; }

        public abstract object Value { get; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        private readonly string name;
        private readonly object value;

        public PSNoteProperty(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public override string Name { get { return name; } }

        public override object Value { get { return value; } }
    }

    public class PSMemberInfoCollection<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        /// <summary>
        /// The member of that name, matched regardless of case, or null.
        /// </summary>
        public T this[string name]
        {
            get { return members.Find(delegate(T member) { return string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase); }); }
        }

        public void Add(T member)
        {
            members.Add(member);
        }
    }

    public class PSObject
    {
        private readonly PSMemberInfoCollection<PSPropertyInfo> properties = new PSMemberInfoCollection<PSPropertyInfo>();

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get { return properties; } }
    }

    /// <summary>
    /// One command with its parameters, run in a runspace.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly PSDataStreams streams = new PSDataStreams();
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string commandName;
        private Runspace runspace;

        private PowerShell()
        { }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get { return runspace; } set { runspace = value; } }

        public PSDataStreams Streams { get { return streams; } }

        /// <summary>
        /// Replaces the single command and drops its parameters, whereas PowerShell's AddCommand
        /// appends to the pipeline; chained commands here run only the last.
        /// </summary>
        public PowerShell AddCommand(string cmdlet)
        {
            commandName = cmdlet;
            parameters.Clear();
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            parameters[parameterName] = value;
            return this;
        }

        public PowerShell AddParameter(string parameterName)
        {
            return AddParameter(parameterName, true);
        }

        /// <summary>
        /// Errors that the command reports go to Streams.Error; an unknown command throws.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            // A null runspace throws in this stub, while PowerShell creates a default runspace for
            // the call; an unopened runspace throws in both.
            if ((runspace == null) || !runspace.IsOpened)
            {
                throw new InvalidRunspaceStateException("The runspace is not open.");
            }

            return runspace.Invoke(commandName, parameters, streams.Error);
        }

        public void Dispose()
        { }
    }
}
