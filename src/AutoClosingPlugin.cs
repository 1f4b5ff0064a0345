/*
 * Starts the plug-in from the host's services. It puts the operation and notification services, a
 * log4net logger and the settings from Config.xml into the static PluginContext, and only then
 * creates the OrderChangeHandler. Dispose disposes that handler, and with it whatever it holds.
 */
using System;
using System.IO;
using log4net;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;

namespace Plugin.AutoClosing.App
{
    /// <summary>
    /// The plug-in's start: the host creates it with its services and disposes it on unload.
    /// </summary>
    public class AutoClosingPlugin : IDisposable
    {
        private readonly OrderChangeHandler orderChangeHandler;

        public AutoClosingPlugin(IOperationService operations, INotificationService notifications)
        {
            PluginContext.Operations = operations;
            PluginContext.Notifications = notifications;
            PluginContext.Logger = LogManager.GetLogger(typeof(AutoClosingPlugin));
            // Config.xml is looked for in the folder of this assembly; if the file is missing,
            // File.OpenRead throws and the plug-in is never created.
            PluginContext.PluginConfig = PluginConfig.Load(
                Path.Combine(Path.GetDirectoryName(typeof(AutoClosingPlugin).Assembly.Location), "Config.xml"));

            orderChangeHandler = new OrderChangeHandler();
        }

        public void Dispose()
        {
            orderChangeHandler.Dispose();
        }
    }
}
