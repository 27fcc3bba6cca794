/*
 * Gathers log lines from any thread into one process-wide concurrent queue and prints them in
 * arrival order when PushLogs runs. Each line is formatted when it is kept, so its time stamp is
 * the moment of the call, not the moment of printing.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace ArasES_Helpers
{
    // Keeps the service's messages with their time and severity until PushLogs writes them to standard output.
    public sealed class ServiceLogger
    {
        private static readonly Lazy<ServiceLogger> lazy = new Lazy<ServiceLogger>(() => new ServiceLogger());

        private ConcurrentQueue<string> _queueMessages;

        public static ServiceLogger Instance
        {
            get { return lazy.Value; }
        }

        private ServiceLogger()
        {
            _queueMessages = new ConcurrentQueue<string>();
        }

        public void WriteLogMsg(string sMessage)
        {
            keepMessage("INFO", sMessage);
        }

        public void WriteLogWarningMsg(string sMessage)
        {
            keepMessage("WARN", sMessage);
        }

        public void WriteLogErrorMsg(string sMessage)
        {
            keepMessage("ERROR", sMessage);
        }

        public void PushLogs()
        {
            string sMessage;
            // Drains until the queue is empty. A line kept during draining may print in this call
            // or the next.
            while (_queueMessages.TryDequeue(out sMessage))
            {
                Console.WriteLine(sMessage);
            }
        }

        private void keepMessage(string sSeverity, string sMessage)
        {
            // Local time to the millisecond, then the severity, then the text, separated by single
            // spaces.
            _queueMessages.Enqueue(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, sSeverity, sMessage));
        }
    }
}
