// Stand-in for SFB's StandaloneFileBrowser: the OS folder dialog is the host's, so the title is
// printed and the next line typed at the console is the chosen folder; a blank line cancels.
namespace SFB
{
    /// <summary>
    /// A file type filter of the file dialogs; no folder dialog uses one.
    /// </summary>
    public struct ExtensionFilter
    {
    }

    public static class StandaloneFileBrowser
    {
        /// <summary>
        /// Like the platform dialog, it holds the calling thread until a folder is chosen.
        /// </summary>
        public static void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb)
        {
            Console.WriteLine($"{title} (from {directory}); type a folder, or a blank line to cancel:");
            var line = Console.ReadLine();
            cb(string.IsNullOrWhiteSpace(line) ? Array.Empty<string>() : [line.Trim()]);
        }
    }
}
