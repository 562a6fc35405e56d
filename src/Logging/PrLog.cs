/*
 * Writes plugin messages to the RAGE log through Game.LogTrivial, with a fixed prefix plus an
 * error marker for failures.
 */
using Rage;

namespace CalloutResponse.Core.Logging
{
    internal static class PrLog
    {
        public static void Info(string message)
        {
            Game.LogTrivial("[CalloutResponse] " + message);
        }

        public static void Error(string message)
        {
            Game.LogTrivial("[CalloutResponse][ERROR] " + message);
        }
    }
}
