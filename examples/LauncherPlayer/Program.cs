// The launcher's start: loads the scene and runs frames at Application.targetFrameRate. Typed lines
// click the buttons (select, update, save); quit or the end of input ends it. The path label and
// the progress text are printed when they change.
using LauncherPlayer;
using UnityEngine.UI;

var commands = new System.Collections.Concurrent.BlockingCollection<string?>();
using var handled = new SemaphoreSlim(0);

// The next line is read only once the last command is handled, so a folder dialog opened by a
// click takes the line after it.
new Thread(() =>
{
    while (true)
    {
        var line = Console.ReadLine();
        commands.Add(line);
        if (line is null || line.Trim() == "quit")
            return;
        handled.Wait();
    }
}) { IsBackground = true }.Start();

using var scene = new LauncherScene();
Console.WriteLine("Commands: select, update, save, quit.");
string? label = null, progress = null;

while (true)
{
    scene.Frame();

    if (scene.PathLabel.text != label)
        Console.WriteLine($"[label] {label = scene.PathLabel.text}");
    if (scene.ProgressText.text != progress)
        Console.WriteLine($"[progress] {progress = scene.ProgressText.text}");

    if (commands.TryTake(out var command))
    {
        command = command?.Trim();
        if (command is null or "quit")
            break;

        Button? button = command switch { "select" => scene.SelectButton, "update" => scene.UpdateButton, "save" => scene.SaveButton, _ => null };
        if (button is null)
            Console.WriteLine("Commands: select, update, save, quit.");
        else if (button.interactable)
            button.onClick.Invoke();
        else
            Console.WriteLine($"The {command} button is disabled.");
        handled.Release();
    }

    Thread.Sleep(1000 / Math.Max(UnityEngine.Application.targetFrameRate, 1));
}
