using user;
using PelleNex;
using System.Data.Common;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;



namespace PelleNex
{
    /// <summary>
    /// Stages of creating and then processing a task's subtasks.
    /// </summary>
    public enum SubTaskStatus
    {
        CYNOTIA_SCH_SUBSTATE_NONE = 0,                    //never had subtasks before
        CYNOTIA_SCH_SUBSTATE_CREATING_SUBTASKS = 1,  // creating subtasks
        CYNOTIA_SCH_SUBSTATE_PROCESS_SUBTASKS = 2       // process subtasks
    }
}
