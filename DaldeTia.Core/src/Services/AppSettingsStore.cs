using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed class AppSettingsStore
{
    private readonly AppPaths _paths;

    public AppSettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    public Task<AppSettings> LoadAsync() => JsonFile.ReadAsync(_paths.SettingsFile, new AppSettings());

    public Task SaveAsync(AppSettings settings) => JsonFile.WriteAsync(_paths.SettingsFile, settings);

    /// <summary>Where downloads go when no folder is chosen: the user's Desktop.</summary>
    public static string DefaultDestination() => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
}
