namespace ArasES_TaskManager
{
    public static class AppConst
    {
        // Least severe first: a context logs a message when its mode is at or below the message's severity.
        // DEPRECATED, the default, turns logging off.
        public enum LogSeverity
        {
            /// <summary>
            /// Levels compare by position, so a new level must go in severity order.
            /// </summary>
            DEPRECATED,
            VERBOSE,
            DEBUG,
            INFO,
            WARN,
            ERROR
        }
    }
}
