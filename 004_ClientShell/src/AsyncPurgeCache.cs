/*
 * Work item that purges the file server cache directly inside DoWork.
 */
using PelleNex;

namespace ClientShell
{
    public class AsyncPurgeCache : AsyncWorkItem
    {
        public AsyncPurgeCache()
        {
        }

        public void DoWork()
        {            
            FileServer.PurgeCache();            
        }    
    }
}
