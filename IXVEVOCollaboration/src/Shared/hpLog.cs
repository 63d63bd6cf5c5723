using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IXVEVO.Mobile.Shared
{
    /// <summary>
    /// A log that hands every entry to each listener whose minimum level the entry reaches.
    /// A call with only a text writes that text as it is; with arguments, it is a format string.
    /// TraceIn/TraceOut write at debug level and name the method that called them.
    /// </summary>
    public class hpLog
    {
        #region Properties
        public List<LogListener> Listeners { get; } = new List<LogListener>();
        #endregion Properties


        #region Methods
        public void Error(string format, params object[] args)       { Write(Level.Error, format, args); }
        public void Verbose(string format, params object[] args)     { Write(Level.Verbose, format, args); }
        public void Information(string format, params object[] args) { Write(Level.Information, format, args); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceIn() { Trace("Enter", null); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceIn(string text) { Trace("Enter", text); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceIn(string format, params object[] args) { Trace("Enter", Text(format, args)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceOut() { Trace("Leave", null); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceOut(string text) { Trace("Leave", text); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TraceOut(string format, params object[] args) { Trace("Leave", Text(format, args)); }
        #endregion Methods


        #region Private methods
        private static string Text(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        // Frame 0 is this method, 1 the TraceIn/TraceOut overload, 2 the method that called it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Trace(string direction, string text)
        {
            var method = new StackFrame(2).GetMethod();
            string name = method == null ? "?" : method.DeclaringType?.Name + "." + method.Name;
            Write(Level.Debug, direction + " " + name + (text == null ? "" : ": " + text), null);
        }

        private void Write(Level level, string format, object[] args)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-11} {3}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, Text(format, args));
            foreach (LogListener listener in Listeners.ToArray())
            {
                if (level >= listener.MinLevel)
                    listener.Write(line);
            }
        }
        #endregion Private methods
    }
}
