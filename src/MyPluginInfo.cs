/*
 * Holds the constant identifier, display name and version string for the plugin.
 */
namespace PoltergeistProtocol
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "PoltergeistProtocol";
        public const string PLUGIN_NAME = "Poltergeist Protocol";
        public const string PLUGIN_VERSION = "2.2.1";
    }
}
