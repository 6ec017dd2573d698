/*
 * Saves diagnostic network endpoints as a JSON copy and reloads them when the live settings cannot
 * be read. Load prefers the live settings and turns to the copy only on an access-denied failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SupportApp.Core;

public sealed record DiagnosticEndpointSource(
    DiagnosticEndpoints Endpoints,
    DateTimeOffset? SavedAt = null);

public sealed record DiagnosticEndpoint(string Host, int Port)
{
    /// <summary>
    /// Hosts containing a colon are bracketed, e.g. host ::1 with port 21116 gives [::1]:21116.
    /// </summary>
    public override string ToString() =>
        (Host.Contains(':') ? "[" + Host + "]" : Host) + ":" + Port;
}

public static class DiagnosticEndpointCopy
{
    public const int MaxLength = 4 * 1024;

    public static string Create(string settings, DateTimeOffset savedAt)
    {
        var endpoints = DiagnosticEndpoints.Parse(settings);
        return JsonSerializer.Serialize(new
        {
            savedAt,
            idServer = endpoints.IdServer?.ToString(),
            relayServer = endpoints.RelayServer?.ToString(),
            usesProxy = endpoints.UsesProxy
        });
    }

    public static DiagnosticEndpointSource Parse(string content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            return new(new(
                Endpoint(root.GetProperty("idServer")),
                Endpoint(root.GetProperty("relayServer")),
                root.GetProperty("usesProxy").GetBoolean()),
                root.GetProperty("savedAt").GetDateTimeOffset());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A missing property or a wrong value kind also ends up as this error.
            throw new InvalidDataException("Invalid saved network settings.");
        }
    }

    public static DiagnosticEndpointSource Load(Func<string> readSettings, Func<string?> readCopy)
    {
        // Live settings carry no save time, so SavedAt stays null here.
        try { return new(DiagnosticEndpoints.Parse(readSettings())); }
        catch (UnauthorizedAccessException)
        {
            if (TryReadCopy(readCopy) is { } saved) return saved;
            // Without a usable copy, the original access error is rethrown.
            throw;
        }
    }

    static DiagnosticEndpointSource? TryReadCopy(Func<string?> readCopy)
    {
        try { return readCopy() is { } copy ? Parse(copy) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return null; }
    }

    static DiagnosticEndpoint? Endpoint(JsonElement value)
    {
        // A JSON null, as Create writes for an absent endpoint, maps back to null.
        return value.ValueKind is JsonValueKind.Null
            ? null
            : DiagnosticEndpoints.ParseEndpoint(value.GetString()!, 0);
    }
}
