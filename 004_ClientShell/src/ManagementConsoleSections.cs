using System.Net;

namespace ClientShell
{
    public partial class ManagementConsole
    {
        /// <summary>
        /// The console's sections, first the one Start opens.
        /// </summary>
        void AddSections()
        {
        }
    }
}
