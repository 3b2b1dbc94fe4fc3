/*
 * Stand-in for Unity's per-frame globals and small holders. Time, Screen and Application values
 * are plain settable statics: the host sets them each frame.
 */
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "2022.3";
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }
}
