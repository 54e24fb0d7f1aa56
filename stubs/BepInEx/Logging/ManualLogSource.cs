// Stand-in for BepInEx (a small working replacement, written from the callers): a log source that
// writes each line to standard output as "[Info   : Source] text".
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        /// <summary>
        /// System.Console in full: the game's global Console class would win otherwise.
        /// </summary>
        private void Write(string level, object data)
        {
            System.Console.Out.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        }
    }
}
