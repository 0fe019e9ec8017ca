
/*
 * Declares callbacks for handling a scheduled subtask, a running subtask and a queued work item,
 * plus a tracker that receives a result object.
 */
namespace PelleNex
{
    public interface AsyncScheduleTaskHandlerInterface
    {
        void HandleScheduledSingleTask(SubTask subTask);
    }

    public interface AsyncTaskHandlerInterface
    {
        void HandleSingleTask(GladBackupSubRunningTask subTask);
    }

    public interface AsyncWorkItem
    {
        void DoWork();
    }

    public interface AsyncWorkItemTracker
    {
        void OnWorkDown(object Result);
    }
}
