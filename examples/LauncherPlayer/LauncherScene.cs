// The host's part of the launcher's scene, as Unity would load it: the scene's objects with their
// serialized fields set, Awake and Start, then frames of Update and LateUpdate on this thread,
// whose synchronization context runs the posted work at the start of each frame.
using System.Collections.Concurrent;
using System.Reflection;
using SerenityLauncher;
using SerenityLauncher.Scopes;
using SerenityLauncher.UI;
using SerenityLauncher.UI.Controllers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LauncherPlayer;

public sealed class LauncherScene : IDisposable
{
    private readonly FrameContext _context = new();
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly MonoBehaviour[] _objects;

    public Button SelectButton { get; } = new();
    public Button UpdateButton { get; } = new();
    public Button SaveButton { get; } = new();
    public TextMeshProUGUI PathLabel { get; } = new();
    public TextMeshProUGUI ProgressText { get; } = new();
    public TextMeshProUGUI LogText { get; } = new();
    public UnityLoggerView LogView { get; }

    public LauncherScene()
    {
        SynchronizationContext.SetSynchronizationContext(_context);

        LogView = new UnityLoggerView();
        SetField(LogView, "_logText", LogText);
        SetField(LogView, "_scrollRect", new ScrollRect { content = new RectTransform() });
        SetField(LogView, "_saveToFileButton", SaveButton);

        var modUpdater = new ModUpdater();
        SetField(modUpdater, "_updateModsButton", UpdateButton);
        SetField(modUpdater, "_selectInstallationButton", SelectButton);
        SetField(modUpdater, "_installationPathLabel", PathLabel);
        SetField(modUpdater, "_progressText", ProgressText);
        SetField(modUpdater, "_log", LogView);

        // The scope comes first, as VContainer's scopes run before the scene's other scripts.
        _objects = [new AppLifetimeScope(), LogView, modUpdater, new WindowModeController()];

        Send("Awake");
        Send("Start");
    }

    /// <summary>
    /// Runs the work posted since the last frame, then Update and LateUpdate.
    /// </summary>
    public void Frame()
    {
        _context.RunPending();
        Send("Update");
        Send("LateUpdate");
    }

    /// <summary>
    /// Sets a serialized field as scene loading does.
    /// </summary>
    public static void SetField(object target, string name, object value)
        => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public void Dispose()
    {
        foreach (var behaviour in _objects.Reverse())
            UnityEngine.Object.Destroy(behaviour);
        _context.RunPending();
        SynchronizationContext.SetSynchronizationContext(_previousContext);
    }

    /// <summary>
    /// Calls a Unity message on each object that has it; a failure is logged and the rest go on.
    /// </summary>
    private void Send(string message)
    {
        foreach (var behaviour in _objects)
        {
            try
            {
                behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                    ?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException!);
            }
        }
    }

    private sealed class FrameContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();

        public override void Post(SendOrPostCallback callback, object? state) => _pending.Enqueue((callback, state));

        public void RunPending()
        {
            for (var count = _pending.Count; count > 0 && _pending.TryDequeue(out var work); count--)
                work.Callback(work.State);
        }
    }
}
