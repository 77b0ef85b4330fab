using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Terminal specific functions; one instance for the app.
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
