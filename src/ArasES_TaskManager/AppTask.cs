/*
 * The life cycle of a task: Program calls Init with the context, then Run on a background thread,
 * then Shutdown on stop.
 */
namespace ArasES_TaskManager
{
    public interface AppTask
    {
        void Init(AppContext context);

        void Run();

        void Shutdown();
    }
}
