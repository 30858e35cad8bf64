// Stand-in for the engine's input, screen, cursor, preferences, resources and scene-management APIs: plain values.
namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27,
        RightShift = 303,
        LeftShift = 304,
    }

    // No input device: no key is ever held or pressed.
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;

        public static bool GetKeyDown(KeyCode key) => false;
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    // Nothing is ever stored: every key reads its default.
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue) => defaultValue;
    }

    public static class Resources
    {
        // Every loaded object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.FindAll<T>(true).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    // Only one scene exists in this stand-in; nothing here is called.
    public static class SceneManager
    {
    }
}
