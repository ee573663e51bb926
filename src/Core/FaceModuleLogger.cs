/*
 * Static logger that prefixes each message and passes the Unity Debug call to
 * FaceModuleMainThreadDispatcher.Post, with one switch that silences both levels.
 */
namespace Evtebex.SIM1.Face.Core
{
    public static class FaceModuleLogger
    {
        /// <summary>
        /// Checked only when a message is logged, so messages already posted still print after this
        /// is turned off.
        /// </summary>
        public static bool Enabled = true;

        public static string Prefix = "[FaceModule]";

        public static void Log(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Built before posting, so a later change to Prefix does not alter messages already
            // queued.
            var logMessage = Prefix + " " + message;
            FaceModuleMainThreadDispatcher.Post(() => UnityEngine.Debug.Log(logMessage));
        }

        public static void Error(string message)
        {
            if (!Enabled)
            {
                return;
            }

            var logMessage = Prefix + " " + message;
            FaceModuleMainThreadDispatcher.Post(() => UnityEngine.Debug.LogError(logMessage));
        }
    }
}
