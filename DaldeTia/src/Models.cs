namespace DaldeTia;

/// <summary>Lifecycle states for a download job.</summary>
public enum JobState
{
    /// <summary>Waiting to be picked up by the download engine.</summary>
    Queued,
    /// <summary>Actively downloading and/or encoding.</summary>
    Running,
    /// <summary>Finished successfully.</summary>
    Completed,
    /// <summary>Terminated due to an error.</summary>
    Failed,
    /// <summary>Cancelled by the user before completion.</summary>
    Cancelled,
}

/// <summary>Records the user's resolution to the FFmpeg-not-found prompt.</summary>
public enum FfmpegSetupChoice
{
    /// <summary>No FFmpeg choice has been made yet.</summary>
    None,
    /// <summary>User chose "FFmpeg is installed".</summary>
    Installed,
    /// <summary>User selected a custom FFmpeg executable.</summary>
    CustomSelected,
    /// <summary>User dismissed the prompt without selecting FFmpeg.</summary>
    Declined,
}
