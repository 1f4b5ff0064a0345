/*
 * Read-only view of the loaded settings, which PluginContext hands to the rest of the plug-in.
 */
using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Models.Config
{
    public interface IPluginConfig
    {
        ClosedTypes ClosedTypes { get; }

        List<VersionBase> Versions { get; }
    }
}
