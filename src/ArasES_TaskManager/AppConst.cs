namespace ArasES_TaskManager
{
    public static class AppConst
    {
        // Least severe first: a context logs a message when its mode is at or below the message's severity.
        // DEPRECATED, the default, turns logging off. The second spellings are aliases of the first.
        public enum LogSeverity
        {
            DEPRECATED,
            VERBOSE,
            Verbose = VERBOSE,
            DEBUG,
            Debug = DEBUG,
            INFO,
            INFORM = INFO,
            Information = INFO,
            WARN,
            WARNING = WARN,
            Warning = WARN,
            ERROR,
            Error = ERROR
        }
    }
}
