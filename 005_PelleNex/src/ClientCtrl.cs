using System;

namespace PelleNex
{
    /// <summary>
    /// The signed-in session: where the client talks to and who it is. ClientOSEnv and the
    /// NamespaceAPI calls read it; the programs fill it when a login succeeds.
    /// </summary>
    public static class ClientCtrl
    {
        public static string AccessPoint { get; set; }
        public static string SessionToken { get; set; }
        public static string InstanceId { get; set; }
        public static string SessionUserId { get; set; }
        public static string SessionUserName { get; set; }
    }
}
