namespace SoftwareCommon.Models.Settings
{
    /// <summary>
    /// Marker of every settings model that the settings manager loads and saves.
    /// </summary>
    public interface ISettings
    {
    }

    /// <summary>
    /// Settings of the application itself, stamped with the version they were written for.
    /// </summary>
    public interface IApplicationSettings : ISettings
    {
        string Version { get; }
    }
}
