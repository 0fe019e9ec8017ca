namespace DesktopAgent.Properties
{
    /// <summary>
    /// The agent's built-in strings.
    /// </summary>
    public static class Resources
    {
        public static string ProductName
        {
            get { return PelleNex.BrandingMgrBase.ProductName; }
        }
    }
}
