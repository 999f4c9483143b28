using System;

namespace SolleRia
{
    /// <summary>
    /// What to do after the posting service failed to answer: wait and try again for the first few
    /// outages in a row, then stop and ask the user to look.
    /// </summary>
    internal static class ServiceDowntimePolicy
    {
        internal enum FailureAction { RetryLater, Stop }

        internal sealed class Decision
        {
            public FailureAction Action;
            public string Message;
        }

        /// <summary>Outages in a row after which retrying stops.</summary>
        internal const int RetryLimit = 3;

        internal static Decision Evaluate(AppState state)
        {
            int count = state == null ? 0 : state.ServiceDowntimeCount;
            if (count <= RetryLimit)
                return new Decision { Action = FailureAction.RetryLater, Message = "The posting service is not answering. Cloud changes are paused and will be tried again later (" + count + " of " + RetryLimit + ")." };
            return new Decision { Action = FailureAction.Stop, Message = "The posting service has not answered " + count + " times in a row. Nothing more will be sent until you try again." };
        }
    }

    /// <summary>Defaults for posts the app keeps ready for sending.</summary>
    internal static class AlgorithmicSupply
    {
        internal static class Defaults
        {
            /// <summary>How long a manually scheduled post stays ready before it is checked again.</summary>
            internal static readonly TimeSpan ManualPostTtl = TimeSpan.FromHours(24);
        }
    }
}
