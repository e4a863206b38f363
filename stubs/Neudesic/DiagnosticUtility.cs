// Stands in for the outside Neudesic library, which no registry serves: only what Pulse.IO calls.
namespace Neudesic.Diagnostics
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes formatted traces, with the exception when there is one, to a trace source.
    /// </summary>
    public class DiagnosticUtility
    {
        private readonly TraceSource _source;

        public DiagnosticUtility(TraceSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Writes only when the source's switch lets the event type through; data is not written.
        /// </summary>
        public void Trace(TraceEventType eventType, int id, Exception exception, object data, string format, params object[] args)
        {
            if (!_source.Switch.ShouldTrace(eventType))
            {
                return;
            }

            var text = string.Format(format, args);
            if (exception != null)
            {
                text += Environment.NewLine + exception;
            }

            _source.TraceEvent(eventType, id, text);
        }
    }
}
