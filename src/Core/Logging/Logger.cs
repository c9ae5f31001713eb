/*
 * Gives each class a Logger that puts a level and the calling class's name before every message
 * and hands the line to Trace.WriteLine, so output goes to the host's Trace listeners.
 */
using System;
using System.Diagnostics;

namespace EvbeZo.Core.Logging
{
    /// <summary>
    /// Writes "level class: message" through System.Diagnostics.Trace.
    /// </summary>
    internal class Logger
    {
        private readonly string name;

        internal Logger(string name)
        {
            this.name = name;
        }

        internal void Info(string message) { Write("INFO", message); }

        internal void Error(string message) { Write("ERROR", message); }

        internal void Debug(string message) { Write("DEBUG", message); }

        internal void ConditionalFatal(Exception e) { Write("FATAL", e.ToString()); }

        private void Write(string level, string message)
        {
            Trace.WriteLine(level + " " + name + ": " + message);
        }
    }

    internal static class LogManager
    {
        /// <summary>
        /// A logger named after the class whose code calls this.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static Logger GetCurrentClassLogger()
        {
            // Frame 0 is this method and frame 1 is its caller. NoInlining stops this method from
            // being folded into the caller, which would shift the frames.
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }
    }
}
