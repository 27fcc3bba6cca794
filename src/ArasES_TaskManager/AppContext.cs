/*
 * The logging entry that tasks receive at Init. The caller's member name fills sMethodName unless
 * one is given, and the overload without a severity leaves the level to the implementer.
 */
using System.Runtime.CompilerServices;

namespace ArasES_TaskManager
{
    public interface AppContext
    {
        void WriteLogMsg(string sMessage, [CallerMemberName] string sMethodName = "", string sProcessName = "");

        void WriteLogMsg(string sMessage, AppConst.LogSeverity severity, [CallerMemberName] string sMethodName = "", string sProcessName = "");
    }
}
