using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed class EngineUpdateStateStore
{
    private readonly AppPaths _paths;

    public EngineUpdateStateStore(AppPaths paths)
    {
        _paths = paths;
    }

    public Task<EngineUpdateState> LoadAsync() => JsonFile.ReadAsync(_paths.EngineUpdateStateFile, new EngineUpdateState());

    public Task SaveAsync(EngineUpdateState state) => JsonFile.WriteAsync(_paths.EngineUpdateStateFile, state);
}
