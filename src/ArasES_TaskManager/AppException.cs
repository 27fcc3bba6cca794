/*
 * An exception that carries only the message given to Exception.
 */
using System;

namespace ArasES_TaskManager
{
    public class AppException : Exception
    {
        public AppException(string sMessage) : base(sMessage)
        {
        }
    }
}
