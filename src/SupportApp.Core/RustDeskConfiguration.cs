using Tomlyn;
using Tomlyn.Model;

namespace SupportApp.Core;

/// <summary>RustDesk identity and options text as written before the native server starts.</summary>
public sealed record PreparedConfiguration(string Identity, string Options);

/// <summary>The RustDesk settings that support manages, and their prepared values.</summary>
public static class RustDeskConfiguration
{
    /// <summary>RustDesk2.toml <c>[options]</c> keys that support sets, with their values without SSH.</summary>
    public static IReadOnlyDictionary<string, string> SupportOptions { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["verification-method"] = "use-permanent-password",
        ["approve-mode"] = "password",
        ["enable-tunnel"] = "N"
    };

    /// <summary>Sets the preset permanent password and the support options, keeping every other value.</summary>
    public static PreparedConfiguration Prepare(string identity, string options, string password, bool enableSsh)
    {
        // A null or empty password throws before either document is parsed.
        ArgumentException.ThrowIfNullOrEmpty(password);
        var identityDocument = Parse(identity);
        identityDocument["password"] = password;
        var optionsDocument = Parse(options);
        // A missing options table is created, while an options entry that is not a table throws.
        if (!optionsDocument.TryGetValue("options", out var section))
            optionsDocument["options"] = section = new TomlTable();
        var table = section as TomlTable ?? throw new InvalidDataException("Invalid configuration table.");
        // The support values overwrite these keys; every other key and table is kept.
        foreach (var (key, value) in SupportOptions) table[key] = value;
        // SSH changes enable-tunnel from the default "N" to "Y".
        if (enableSsh) table["enable-tunnel"] = "Y";
        return new(Toml.FromModel(identityDocument), Toml.FromModel(optionsDocument));
    }

    static TomlTable Parse(string document)
    {
        // Both parser errors become one InvalidDataException, so callers handle a single type and
        // leave the configuration unchanged.
        try { return Toml.ToModel(document); }
        catch (Exception ex) when (ex is TomlException or ArgumentException)
        {
            throw new InvalidDataException("Configuration could not be parsed; it was left unchanged.");
        }
    }
}
