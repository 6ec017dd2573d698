/*
 * Decides which stored RustDesk identity to keep when a user configuration and a service
 * configuration are merged. Identity reads the top-level text before the first section header and
 * extracts at most one quoted id or enc_id value. It throws on unquoted or duplicate values.
 * Select keeps the user text only when the service has no identity, and refuses when the two
 * differ.
 */
using System.Text.RegularExpressions;

namespace SupportApp.Core;

public static class IdentityMigration
{
    public static string Select(string userIdentity, string serviceIdentity)
    {
        var user = Identity(userIdentity);
        var service = Identity(serviceIdentity);
        // An empty service identity yields the user text, even when the user text has no identity
        // either.
        if (service.Length == 0) return userIdentity;
        // The comparison includes the quotes, so id = 'abc' and enc_id = "abc" give 'abc' and
        // "abc", which differ and cause the throw.
        if (user.Length == 0 || user == service) return serviceIdentity;
        throw new InvalidDataException("A different RustDesk identity already exists for the Windows service. It has been preserved. Ask your administrator to resolve the identities before enabling persistent support.");
    }

    static string Identity(string value)
    {
        // Without a section header, element 0 is the whole text.
        var rootDocument = Regex.Split(value, @"(?m)^\s*\[[\w-]+\]\s*(?:#.*)?$")[0];
        var found = new List<string>();
        foreach (Match line in Regex.Matches(rootDocument, @"(?m)^\s*(?:enc_id|id|'enc_id'|'id'|""enc_id""|""id"")\s*=\s*(.*?)\s*$"))
        {
            // The value must start and end with the same quote character, optionally followed by a
            // # comment.
            var quoted = Regex.Match(line.Groups[1].Value, @"^(['""])(.*?)\1\s*(?:#.*)?$");
            if (!quoted.Success) throw new InvalidDataException("RustDesk identity could not be safely read; no identity was overwritten.");
            // Empty quoted values are ignored and do not count as an identity.
            if (quoted.Groups[2].Value.Length > 0) found.Add(quoted.Groups[1].Value + quoted.Groups[2].Value + quoted.Groups[1].Value);
        }
        // Two non-empty fields are rejected even when their values are equal.
        if (found.Count > 1) throw new InvalidDataException("RustDesk configuration contains ambiguous identity fields; no identity was overwritten.");
        return found.SingleOrDefault() ?? "";
    }
}
