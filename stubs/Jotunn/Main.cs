// Stand-in for the modding library's entry point and the settings-window attributes it ships.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

/// <summary>Hints for a settings window, passed as a tag of a setting's description.</summary>
public sealed class ConfigurationManagerAttributes
{
    public string DispName;

    public string Category;

    public int? Order;

    public bool? Browsable;
}
