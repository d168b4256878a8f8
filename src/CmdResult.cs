/*
 * Outcome of one command run: success, its standard output, and everything it printed.
 */
namespace LunaQuest
{
    /// <summary>Result of Adb.Run.</summary>
    class CmdResult
    {
        /// <summary>Exit code 0 and not timed out.</summary>
        public bool Ok;
        /// <summary>Standard output as printed.</summary>
        public string Out = "";
        /// <summary>Output and errors together, trimmed: what the log shows.</summary>
        public string All = "";
    }
}
