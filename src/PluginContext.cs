using log4net;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;

namespace Plugin.AutoClosing.App
{
    /// <summary>
    /// What the plug-in was given at start, shared by all its parts. Set by AutoClosingPlugin.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }

        public static INotificationService Notifications { get; internal set; }

        public static ILog Logger { get; internal set; }

        public static IPluginConfig PluginConfig { get; internal set; }
    }
}
