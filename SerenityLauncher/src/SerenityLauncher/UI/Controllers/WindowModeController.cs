/*
 * Keeps the launcher in an 800 by 1200 window at 30 frames per second; the settings are applied in
 * Awake and again on any frame that finds the screen fullscreen.
 */
using UnityEngine;

namespace SerenityLauncher.UI.Controllers
{
    public sealed class WindowModeController : MonoBehaviour
    {
        private void Awake()
        {
            ApplyWindowSettings();
        }

        private void Update()
        {
            // Enforce windowed mode whenever the window has been switched to fullscreen.
            if (Screen.fullScreen)
            {
                ApplyWindowSettings();
            }
        }

        private void ApplyWindowSettings()
        {
            Screen.fullScreenMode = FullScreenMode.Windowed;
            Screen.fullScreen = false;
            Screen.SetResolution(800, 1200, false);
            Application.targetFrameRate = 30;
        }
    }
}
