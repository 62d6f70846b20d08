/*
 * Loads and saves one value as indented JSON, returning the fallback when the file is absent, and
 * creating the folder before each write.
 */
using System.Text.Json;

namespace DaldeTia.Core.Services;

/// <summary>Reads and writes the stores' JSON files; a missing file gives the fallback.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static async Task<T> ReadAsync<T>(string file, T fallback)
    {
        if (!File.Exists(file)) return fallback;
        await using var stream = File.OpenRead(file);
        // A JSON null literal deserializes to null and also gives the fallback; malformed JSON
        // throws a JsonException instead.
        return await JsonSerializer.DeserializeAsync<T>(stream, Options).ConfigureAwait(false) ?? fallback;
    }

    public static async Task WriteAsync<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using var stream = File.Create(file);
        await JsonSerializer.SerializeAsync(stream, value, Options).ConfigureAwait(false);
    }
}
