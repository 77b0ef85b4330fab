/*
 * Abstract base for tasks whose work runs as a setup hook, awaited asynchronous work, then a
 * closing hook.
 */
namespace CalvaTo.Tasks
{
    public abstract class ITask
    {
        public const int IntervalInSeconds = 5;
        
        public abstract void BeforeExecution();
        public abstract Task ExecuteAsync();
        public abstract void AfterExecution();
        public TaskScheduler TaskScheduler { get; protected set; }
        public int ElapsedTime { get; set; }

        public async Task ExecuteBaseAsync()
        {
            BeforeExecution();
            await ExecuteAsync();
            // Runs only after ExecuteAsync completes; an exception there propagates and skips this
            // hook.
            AfterExecution();
        }
    }
}
