/*
 * Contract for workflows created at run time: a context, a stop flag, and a Run that reports
 * whether the iteration finished.
 */
using ArasES_TaskManager;
using System.Diagnostics.CodeAnalysis;

namespace CyveRel
{
    [SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix", MessageId = "I")]
    public interface WorkflowInterface
    {
        AppContext appContext { get; set; }
        bool bIsRunning { get; set; }

        bool Run();
    }
}
