/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace REPO_All_Shop_Items_in_Level
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "REPO_All_Shop_Items_in_Level";
        public const string PLUGIN_NAME = "ALL Shop Items spawn in Level";
        public const string PLUGIN_VERSION = "1.12.0";
    }
}
