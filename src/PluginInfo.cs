/*
 * Constant identifier, display name and version string for the plugin.
 */
namespace DvergrAllies
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "DvergrAllies";
        public const string PLUGIN_NAME = "DvergrAllies";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
