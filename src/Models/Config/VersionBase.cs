namespace Plugin.AutoClosing.App.Models.Config
{
    /// <summary>
    /// One rule set of Config.xml, named by its element: V1 or V2.
    /// </summary>
    public abstract class VersionBase
    {
        public abstract string VersionType { get; }
    }
}
