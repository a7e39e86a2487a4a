// Stand-in for UnityEngine: Unity can't be had here. The host (examples/LauncherPlayer) builds the
// scene's objects and runs their Awake, Start, Update and LateUpdate on its player loop; the console
// stands in for Unity's log and the window.
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Base of the scene's objects.
    /// </summary>
    public class Object
    {
        /// <summary>
        /// Sends OnDestroy and takes the object out of the scene.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is not MonoBehaviour behaviour || !MonoBehaviour.Live.Remove(behaviour))
                return;

            behaviour.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
            behaviour.DestroyCancellation.Cancel();
        }
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// The scene's live components, in the order they were made.
        /// </summary>
        internal static readonly List<MonoBehaviour> Live = new();

        internal readonly CancellationTokenSource DestroyCancellation = new();

        public MonoBehaviour()
        {
            Live.Add(this);
        }
    }

    public static class Debug
    {
        public static void Log(object message, Object? context = null) => Console.WriteLine(message);

        public static void LogWarning(object message, Object? context = null) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message, Object? context = null) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception, Object? context = null) => Console.Error.WriteLine("Exception: " + exception);
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    public static class Application
    {
        /// <summary>
        /// $XDG_CONFIG_HOME (else ~/.config), then unity3d/SerenityLauncher; created on use.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrWhiteSpace(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Directory.CreateDirectory(Path.Combine(config, "unity3d", "SerenityLauncher")).FullName;
            }
        }

        public static RuntimePlatform platform
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
                : RuntimePlatform.LinuxPlayer;

        public static int targetFrameRate { get; set; } = -1;
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    /// <summary>
    /// The host's window: a change of size or mode is printed.
    /// </summary>
    public static class Screen
    {
        private static string _window = string.Empty;

        public static bool fullScreen { get; set; }

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            fullScreen = fullscreen;
            var window = $"Window: {width}x{height} {(fullscreen ? "fullscreen" : "windowed")}";
            if (window != _window)
                Console.WriteLine(_window = window);
        }
    }

    public class RectTransform
    {
    }

    public static class Canvas
    {
        /// <summary>
        /// There is no layout to bring up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.UI
{
    public class Button
    {
        public ButtonClickedEvent onClick { get; } = new();

        public bool interactable { get; set; } = true;

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new();

            public void AddListener(Action call) => _listeners.Add(call);

            public void RemoveListener(Action call) => _listeners.Remove(call);

            public void Invoke()
            {
                foreach (var listener in _listeners.ToArray())
                    listener();
            }
        }
    }

    public class ScrollRect
    {
        public RectTransform? content { get; set; }

        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// There is no layout to rebuild.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; } = string.Empty;

        public UnityEngine.RectTransform rectTransform { get; } = new();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
