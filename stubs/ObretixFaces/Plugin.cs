// Stand-in for the ObretixFaces plugin, which the game loads through BepInEx to show the installed
// faces. The real plugin is another program; this library carries only its version (1.0.0, set in
// ObretixFaces.csproj), which the converter reads to install and update the plugin.
namespace ObretixFaces
{
    internal static class Plugin
    {
    }
}
