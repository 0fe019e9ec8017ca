using System;
using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// The agent's trace calls, written to the core's trace (GTrace).
    /// </summary>
    public static class GAgentTrace
    {
        public static void TraceI(string t)
        {
            GTrace.TraceI(t);
        }

        public static void TraceE(string t)
        {
            GTrace.TraceE(t);
        }

        public static void TraceException(string t, Exception e)
        {
            GTrace.TraceException(t, e);
        }
    }
}
