// Stand-in for the Torleren.Platform SDK's logging (Torleren.Platform.Logging): writes each entry to Trace.
using System.Diagnostics;

namespace Torleren.Platform.Logging
{
    public enum Category
    {
        Critical
    }

    public static class Logger
    {
        public static void Write(object message, TraceEventType severity)
        {
            Trace.WriteLine(severity + ": " + message);
        }

        public static void Write(object message, TraceEventType severity, Category category)
        {
            Trace.WriteLine(severity + " [" + category + "]: " + message);
        }
    }
}
