/*
 * Holds the settings that AppSettingsService writes as JSON. When the file omits a property, the
 * initializer shown here stays in place, so a partial file still yields a precision target of 0.95
 * and both flags true.
 */
namespace NAI.App.Services;

/// <summary>What the program remembers between runs. Defaults match the main view model's.</summary>
public sealed class AppSettings
{
    public string? SourceFolder { get; set; }
    public string? DbPath { get; set; }
    public string? DestinationRoot { get; set; }
    public string? Template { get; set; }
    public double TargetPrecision { get; set; } = 0.95;
    public bool MoveInsteadOfCopy { get; set; }
    public bool AutoOnly { get; set; } = true;
    public bool KeepUnknown { get; set; } = true;

    /// <summary>
    /// These window bounds stay null until they are recorded.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
