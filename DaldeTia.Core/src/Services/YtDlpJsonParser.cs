/*
 * Pulls the fields the app shows out of yt-dlp's single-line -J JSON into a MediaAnalysis,
 * treating each missing or wrongly typed property as null.
 */
using System.Text.Json;
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed class YtDlpJsonParser
{
    /// <summary>Reads yt-dlp's -J line; throws <see cref="JsonException"/> on bad JSON.</summary>
    public MediaAnalysis ParseAnalysis(string jsonLine)
    {
        using var document = JsonDocument.Parse(jsonLine);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("yt-dlp không trả về một đối tượng JSON.");

        // An absent id becomes an empty string, and an absent title falls back to the id.
        var id = GetString(root, "id") ?? string.Empty;
        var duration = GetNumber(root, "duration");
        // The exact filesize is preferred; filesize_approx is used only when filesize is absent or
        // not a number.
        var size = GetNumber(root, "filesize") ?? GetNumber(root, "filesize_approx");
        return new MediaAnalysis(
            id,
            GetString(root, "title") ?? id,
            duration is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
            GetString(root, "thumbnail"),
            GetString(root, "webpage_url"),
            size is { } bytes ? (long)bytes : null,
            GetString(root, "extractor"));
    }

    /// <summary>
    /// A JSON null, a number or an object under the name gives null rather than throwing.
    /// </summary>
    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? GetNumber(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
}
