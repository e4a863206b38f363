/*
 * Holds one shared diagnostic utility over a trace source named Pulse.IO at Error level, plus the
 * trace event ids that callers pass.
 */
namespace Pulse.IO
{
    using Neudesic.Diagnostics;
    using System.Diagnostics;

    internal static class Diag
    {
        public static DiagnosticUtility Utility
        {
            get { return _utility; }
        }

        private static DiagnosticUtility _utility = new DiagnosticUtility(new TraceSource("Pulse.IO", SourceLevels.Error));

        public enum TraceIds
        {
            AmqpQueue = 15001
        }
    }
}
