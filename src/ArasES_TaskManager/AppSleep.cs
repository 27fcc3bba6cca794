/*
 * Blocks the calling thread for the given number of whole seconds.
 */
using System;
using System.Threading;

namespace ArasES_TaskManager
{
    public static class AppSleep
    {
        public static void ForSeconds(int iSeconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(iSeconds));
        }
    }
}
