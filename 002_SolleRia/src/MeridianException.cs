using System;

namespace SolleRia
{
    /// <summary>
    /// A refusal the user can act on: the message says what stopped, Help what to do next.
    /// </summary>
    public sealed class MeridianException : Exception
    {
        public bool CanRecover { get; private set; }
        public string Help { get; private set; }
        public MeridianException(string message, bool recoverable, string help) : base(message) { CanRecover = recoverable; Help = help; }
        public static MeridianException Recoverable(string message) { return new MeridianException(message, true, null); }
    }
}
