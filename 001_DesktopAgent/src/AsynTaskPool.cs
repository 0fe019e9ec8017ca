using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// The agent's queue of background work. The items run on the core's one STA worker
    /// (ClientCtrl.AddSTAWorkItem), one after another; the agent asks for one thread.
    /// </summary>
    public class AsynTaskPool
    {
        public AsynTaskPool(int Count)
        {
        }

        public void AddTaskItem(AsyncWorkItem aTask)
        {
            ClientCtrl.AddSTAWorkItem(aTask);
        }
    }
}
