using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Until the terminal side builds (TerminalManager.cs): Instance() and Init() for the log-in.
    /// Goes when TerminalManager.cs comes into the build.
    /// </summary>
    public class TerminalManager : LoggerClass
    {
        private static TerminalManager instance;

        public static TerminalManager Instance()
        {
            if (instance == null)
            {
                instance = new TerminalManager();
            }
            return instance;
        }

        public void Init()
        {
            Log(Level.TRACE, "TerminalManager - Init()");
        }
    }
}
