/*
 * Name, identifier and version constants; the plugin attribute uses Plugin's own constants
 * instead.
 */
namespace texturepack_loader
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "texturepack_loader";
        public const string PLUGIN_NAME = "texturepack_loader";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
