namespace DaldeTia.Core.Services;

/// <summary>The app's files in the user's local application data (folder DaldeTia).</summary>
public sealed class AppPaths
{
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldeTia"))
    {
    }

    public AppPaths(string localDataDirectory)
    {
        LocalDataDirectory = localDataDirectory;
    }

    public string LocalDataDirectory { get; }
    public string LogsDirectory => Path.Combine(LocalDataDirectory, "logs");
    public string SettingsFile => Path.Combine(LocalDataDirectory, "settings.json");
    public string EngineUpdateStateFile => Path.Combine(LocalDataDirectory, "engine-update.json");
    public string HistoryFile => Path.Combine(LocalDataDirectory, "history.json");

    /// <summary>The oldest DNS backup file; WindowsDnsService still reads it and clears it.</summary>
    public string DnsBackupFile => Path.Combine(LocalDataDirectory, "dns-backup.json");
}
