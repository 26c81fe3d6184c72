// Stands in for the data types of System.Management.Automation (PowerShell's hosting API) that
// the agent reads: PSObject, PSDataCollection<T>, PSDataStreams, ErrorRecord, RuntimeException,
// PSSecurityException, and Runspaces.Runspace / RunspaceFactory. The objects are filled from what
// a pwsh process reports (see PowerShell.cs); nothing here is made up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    /// <summary>One object of the pipeline output.</summary>
    public class PSObject
    {
        private readonly string text;

        internal PSObject(object baseObject, string text)
        {
            BaseObject = baseObject;
            this.text = text;
        }

        /// <summary>The object rebuilt in this process: an instance of the type pwsh reported when
        /// that type is loaded here, otherwise the JSON form (Newtonsoft JToken).</summary>
        public object BaseObject { get; }

        /// <summary>The text pwsh gives for the object ("$obj").</summary>
        public override string ToString() => text ?? string.Empty;
    }

    public class PSDataCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        internal PSDataCollection() { }

        internal void Add(T item)
        {
            lock (items) items.Add(item);
        }

        /// <summary>Returns the items and empties the collection.</summary>
        public Collection<T> ReadAll()
        {
            lock (items)
            {
                var all = new Collection<T>(new List<T>(items));
                items.Clear();
                return all;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (items) return new List<T>(items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PSDataStreams
    {
        internal PSDataStreams() { }

        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    /// <summary>An error the command wrote; the message is the one pwsh reported.</summary>
    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public override string ToString() => Exception.Message;
    }

    /// <summary>Thrown by EndInvoke when the command stops with a terminating error.</summary>
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    /// <summary>Thrown by EndInvoke when pwsh refuses the script under its execution policy.</summary>
    public class PSSecurityException : RuntimeException
    {
        public PSSecurityException(string message) : base(message) { }
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>Holds no engine of its own: each invocation starts a pwsh process. Closing the
    /// runspace stops any pwsh still running for it.</summary>
    public class Runspace
    {
        private readonly List<PowerShell> users = new List<PowerShell>();

        internal Runspace() { }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("The runspace is already open.");
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
            PowerShell[] running;
            lock (users) { running = users.ToArray(); users.Clear(); }
            foreach (var ps in running) ps.StopProcess();
        }

        internal void Attach(PowerShell ps)
        {
            lock (users) users.Add(ps);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }
}
