/*
 * Records the managed credential and support-option values of two TOML documents before and after
 * pre-launch preparation, checks later states against that record, and writes the original values
 * back. Capture builds the snapshot. ObserveNative, used once the native process has run, accepts
 * credentials it rewrote as the new applied baseline. Restore accepts each value only if it equals
 * its before or applied value, then writes the before values into the current documents. Any other
 * difference raises InvalidDataException and nothing is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tomlyn;
using Tomlyn.Model;

namespace SupportApp.Core;

/// <summary>
/// Precise persisted values that normal runtime warmup may have changed but
/// cleanup must restore exactly.
/// </summary>
public sealed record RestorationSnapshot(
    Dictionary<string, string> IdentityBefore,
    Dictionary<string, string> OptionsBefore,
    Dictionary<string, string> IdentityApplied,
    Dictionary<string, string> OptionsApplied,
    bool NativeObserved = false,
    int Version = 1,
    string? BootstrapPassword = null);

/// <summary>
/// Detects whether the native Rust process has rewritten credential/options
/// after pre-launch preparation. Valid changed values become the new baseline;
/// only subsequent changes are treated as conflicts.
/// </summary>
public static class ConfigurationRestore
{
    /// <summary>
    /// Validate requires every snapshot dictionary to hold exactly these keys.
    /// </summary>
    private static readonly string[] IdentityKeys = ["password", "salt"];
    private static readonly string[] OptionKeys = [.. RustDeskConfiguration.SupportOptions.Keys];

    /// <summary>
    /// Before values come from the current documents and applied values from the prepared ones. A
    /// key missing from a document is captured as null. The prepared password is kept for the
    /// equivalence callback.
    /// </summary>
    public static RestorationSnapshot Capture(
        string identity, string options, PreparedConfiguration applied) => new(
            CaptureValues(identity, "", IdentityKeys),
            CaptureValues(options, "options", OptionKeys),
            CaptureValues(applied.Identity, "", IdentityKeys),
            CaptureValues(applied.Options, "options", OptionKeys),
            BootstrapPassword: ReadValue(applied.Identity, "", "password"));

    public static RestorationSnapshot ObserveNative(
        RestorationSnapshot snapshot, string identity, string options,
        Func<string, string, string, bool>? equivalent = null)
    {
        Validate(snapshot);
        // Validation runs before this early return, so a malformed record fails even if already
        // observed. The baseline is replaced at most once.
        if (snapshot.NativeObserved) return snapshot;
        var currentOptions = CaptureValues(options, "options", OptionKeys);
        // Options must equal the applied values exactly, with no equivalence fallback.
        if (OptionKeys.Any(key => currentOptions[key] != snapshot.OptionsApplied[key]))
        {
            throw new InvalidDataException("Support settings changed during initialization; cleanup requires review.");
        }
        var currentIdentity = CaptureValues(identity, "", IdentityKeys);
        // A differing password or salt is accepted only if the callback, given the current
        // password, salt and bootstrap password, returns true. Without a callback any difference
        // fails.
        if (!Matches(currentIdentity, snapshot.IdentityApplied) &&
            (equivalent is null ||
                !equivalent(currentIdentity["password"], currentIdentity["salt"], snapshot.BootstrapPassword)))
        {
            throw new InvalidDataException(
                "RustDesk credentials changed during initialization; cleanup requires review.");
        }
        // Restore then compares against what the native process wrote rather than what preparation
        // wrote.
        return snapshot with { IdentityApplied = currentIdentity, NativeObserved = true };
    }

    public static PreparedConfiguration Restore(
        RestorationSnapshot snapshot, string identity, string options,
        Func<string, string, string, bool>? equivalent = null)
    {
        Validate(snapshot);
        // Both documents are parsed first, so unparseable input fails before any comparison.
        var identityDocument = Parse(identity);
        var optionsDocument = Parse(options);
        var currentIdentity = CaptureValues(identity, "", IdentityKeys);
        if (!Matches(currentIdentity, snapshot.IdentityBefore) &&
            !Matches(currentIdentity, snapshot.IdentityApplied) &&
            (equivalent is null ||
                !equivalent(currentIdentity["password"], currentIdentity["salt"], snapshot.BootstrapPassword)))
        {
            throw new InvalidDataException(
                "RustDesk credentials changed during support; cleanup requires administrator review.");
        }
        var currentOptions = CaptureValues(options, "options", OptionKeys);
        foreach (var key in OptionKeys)
        {
            // Each option is checked on its own, so one key may still hold its applied value while
            // another has already been reverted.
            if (currentOptions[key] != snapshot.OptionsBefore[key] &&
                currentOptions[key] != snapshot.OptionsApplied[key])
            {
                throw new InvalidDataException(
                    "RustDesk settings changed during support; cleanup requires administrator review.");
            }
        }
        // A null before value means the key was absent originally, so Put removes it instead of
        // writing it.
        Put(identityDocument, "", snapshot.IdentityBefore);
        Put(optionsDocument, "options", snapshot.OptionsBefore);
        return new(Toml.FromModel(identityDocument), Toml.FromModel(optionsDocument));
    }

    static Dictionary<string, string> CaptureValues(
        string document, string section, string[] keys) =>
        keys.ToDictionary(key => key, key => ReadValue(document, section, key), StringComparer.Ordinal);

    /// <summary>
    /// Returns null when the section or key is absent, and throws when the section is not a table
    /// or the value is not a string.
    /// </summary>
    public static string? ReadValue(string document, string section, string key)
    {
        var table = Parse(document);
        if (section.Length > 0)
        {
            if (!table.TryGetValue(section, out var value)) return null;
            table = value as TomlTable ?? throw new InvalidDataException(
                "Invalid configuration table.");
        }
        if (!table.TryGetValue(key, out var scalar)) return null;
        return scalar as string ?? throw new InvalidDataException(
            "Invalid managed configuration value.");
    }

    static bool Matches(
        Dictionary<string, string> actual, Dictionary<string, string> expected) =>
        expected.All(pair => actual[pair.Key] == pair.Value);

    /// <summary>
    /// A missing section table is created, so restoring options into a document without that
    /// section adds it.
    /// </summary>
    static void Put(TomlTable root, string section, Dictionary<string, string> values)
    {
        var table = root;
        if (section.Length > 0)
        {
            if (root.TryGetValue(section, out var value))
            {
                table = value as TomlTable ?? throw new InvalidDataException(
                    "Invalid configuration table.");
            }
            else
            {
                table = new TomlTable();
                root[section] = table;
            }
        }
        foreach (var (key, value) in values)
        {
            if (value is null) table.Remove(key);
            else table[key] = value;
        }
    }

    static TomlTable Parse(string document)
    {
        try { return Toml.ToModel(document); }
        catch (Exception ex) when (ex is TomlException or ArgumentException)
        {
            throw new InvalidDataException("Configuration could not be parsed; it was left unchanged.");
        }
    }

    static void Validate(RestorationSnapshot snapshot)
    {
        if (snapshot.Version != 1 ||
            !ValidKeys(snapshot.IdentityBefore, IdentityKeys) ||
            !ValidKeys(snapshot.IdentityApplied, IdentityKeys) ||
            !ValidKeys(snapshot.OptionsBefore, OptionKeys) ||
            !ValidKeys(snapshot.OptionsApplied, OptionKeys))
        {
            throw new InvalidDataException("Invalid configuration restoration record.");
        }
    }

    /// <summary>
    /// An equal count plus every key present means an exact match: with two identity keys, no extra
    /// or missing entry passes.
    /// </summary>
    static bool ValidKeys(Dictionary<string, string> values, string[] keys) =>
        values is not null && values.Count == keys.Length && keys.All(values.ContainsKey);
}
