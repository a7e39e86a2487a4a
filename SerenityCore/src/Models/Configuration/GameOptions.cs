/*
 * Game launch settings stored as Game.json: an optional version override, minimum and maximum
 * memory in megabytes, and window size and mode.
 */
using SerenityCore.Abstractions.Configuration;

namespace SerenityCore.Models.Configuration;

public sealed class GameOptions : BaseConfig
{
    /// <summary>
    /// Default repeats the property initializers. It is one shared instance with public setters, so
    /// assigning to its properties changes the values every caller of Default sees.
    /// </summary>
    public static GameOptions Default { get; } = new()
    {
        LaunchVersion = null,
        MinimumRamMb = 1024,
        MaximumRamMb = 2048,
        ScreenWidth = 1920,
        ScreenHeight = 1080,
        Fullscreen = false
    };
    
    public override string FileName => "Game.json";
    public string? LaunchVersion { get; set; } = null;

    public int MinimumRamMb { get; set; } = 1024;
    public int MaximumRamMb { get; set; } = 2048;
    
    public int ScreenWidth { get; set; } = 1920;
    public int ScreenHeight { get; set; } = 1080;
    public bool Fullscreen { get; set; } = false;
}
