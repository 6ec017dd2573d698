/*
 * Reads server settings from TOML configuration text and probes them from this machine.
 * DiagnosticEndpoints.Parse extracts the ID server, the relay server and a proxy flag, and
 * ParseEndpoint splits each value into a host and port. DiagnosticNetwork runs one probe per call:
 * a DNS lookup, an outbound TCP connect, or a read of an SSH banner on loopback. Each probe
 * enforces its own timeout, labels its result with an Endpoint, and converts every failure except
 * caller cancellation into a result through DiagnosticErrors.From.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SupportApp.Core;

public sealed record DiagnosticEndpoints(
    DiagnosticEndpoint? IdServer,
    DiagnosticEndpoint? RelayServer,
    bool UsesProxy)
{
    /// <summary>Parses RustDesk's supported custom-server keys without running any native code.</summary>
    public static DiagnosticEndpoints Parse(string content)
    {
        // Any failure below, including InvalidDataException from Value or ParseEndpoint, is
        // rethrown as one InvalidDataException with a fixed message; only OutOfMemoryException
        // passes through unchanged.
        try
        {
            var model = Tomlyn.Toml.ToModel(content);

            // A missing or non-table "options" entry becomes an empty table, so the lookups below
            // see absent keys instead of failing.
            var options = model.TryGetValue("options", out var optionalOptions) &&
                          optionalOptions is Tomlyn.Model.TomlTable table
                ? table
                : [];

            var id = Value(options, "custom-rendezvous-server");
            // If options has no custom-rendezvous-server, or it is blank after trimming, the
            // top-level rendezvous_server key is used.
            if (id.Length == 0)
            {
                id = Value(model, "rendezvous_server");
            }

            // Ports 21116 and 21117 apply only when a value carries no port. UsesProxy is true for
            // a non-blank options proxy-url, or for a socks table holding a non-blank proxy
            // string.
            return new DiagnosticEndpoints(
                ParseEndpoint(id, 21116),
                ParseEndpoint(Value(options, "relay-server"), 21117),
                Value(options, "proxy-url").Length > 0 ||
                (model.TryGetValue("socks", out var optionalProxy) &&
                 optionalProxy is Tomlyn.Model.TomlTable proxy &&
                 Value(proxy, "proxy").Length > 0));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new InvalidDataException("Invalid or unsupported network configuration.");
        }
    }

    /// <summary>
    /// Returns the trimmed string for key, or an empty string if the key is absent; a present
    /// non-string value, such as a number or table, throws.
    /// </summary>
    static string Value(Tomlyn.Model.TomlTable table, string key) =>
        !table.TryGetValue(key, out var value)
            ? ""
            : value as string is { } text
                ? text.Trim()
                : throw new InvalidDataException();

    /// <summary>
    /// Returns null for an empty value, otherwise a host and a port taken from the value or from
    /// defaultPort; anything malformed throws InvalidDataException.
    /// </summary>
    internal static DiagnosticEndpoint? ParseEndpoint(string value, int defaultPort)
    {
        if (value.Length == 0)
        {
            return null;
        }

        // Rejects whitespace, control characters and URL-style characters, so values such as
        // user@host or host/path never reach the splitting below.
        if (value.Any(char.IsWhiteSpace) || value.Any(char.IsControl) ||
            value.IndexOfAny(['@', '/', '\\', '?', '#']) >= 0)
        {
            throw new InvalidDataException();
        }

        var host = value;
        var port = defaultPort;

        // Bracketed form: "[::1]:9000" gives close 4, host "::1" and port 9000, while "[::1]"
        // alone keeps defaultPort; text after the bracket that is not ':' plus a number throws.
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            if (close < 0)
            {
                throw new InvalidDataException();
            }

            host = value[1..close];
            if (close + 1 < value.Length &&
                (value[close + 1] != ':' || !int.TryParse(value[(close + 2)..], out port)))
            {
                throw new InvalidDataException();
            }
        }
        else if (value.Count(c => c == ':') == 1)
        {
            // Reached only with exactly one colon, so "relay:8080" gives host relay and port 8080;
            // with two or more colons, as in a bare IPv6 address, the whole value stays the host
            // with defaultPort.
            var separator = value.IndexOf(':');
            host = value[..separator];
            if (!int.TryParse(value[(separator + 1)..], out port))
            {
                throw new InvalidDataException();
            }
        }

        // Ports outside 1 to 65535 fail, as does any host Uri.CheckHostName cannot classify,
        // including the empty host left by ":80".
        if (port is < 1 or > 65535 || Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            throw new InvalidDataException();
        }

        return new DiagnosticEndpoint(host, port);
    }
}

public static class DiagnosticNetwork
{
    static string Target(DiagnosticEndpoint? endpoint) => "Outbound TCP to " + endpoint;

    public static async Task<DiagnosticResult> ResolveAsync(
        DiagnosticCheck check,
        DiagnosticEndpoint endpoint,
        TimeSpan timeout,
        CancellationToken cancellation)
    {
        // The linked source lets either the caller's token or the timeout stop the work;
        // CancelAfter starts the timeout clock here.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, deadline.Token).ConfigureAwait(false);
            // An empty address list is turned into a SocketException so it follows the same
            // failure path as a lookup error.
            if (addresses.Length == 0)
            {
                throw new SocketException((int)SocketError.NoData);
            }

            return check.Result(
                DiagnosticStatus.Passed,
                "NET-DNS-OK",
                $"Resolved {endpoint.Host} to " + string.Join(", ", addresses.Select(a => a.ToString())) + ".") with
            {
                Endpoint = "DNS lookup: " + endpoint.Host
            };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; a timeout also raises
            // OperationCanceledException, but it falls to the general catch and becomes a result.
            throw;
        }
        catch (Exception exception)
        {
            return DiagnosticErrors.From(check, exception) with { Endpoint = "DNS lookup: " + endpoint.Host };
        }
    }

    public static async Task<DiagnosticResult> TcpAsync(
        DiagnosticCheck check,
        DiagnosticEndpoint endpoint,
        TimeSpan timeout,
        CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint.Host, endpoint.Port, deadline.Token).ConfigureAwait(false);
            return check.Result(
                DiagnosticStatus.Passed,
                "NET-TCP-OK",
                "TCP connection succeeded to " + client.Client.RemoteEndPoint + " from the SupportApp probe. RustDesk-specific firewall/endpoint rules, registration and authentication remain unverified.") with
            {
                Endpoint = Target(endpoint)
            };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            return DiagnosticErrors.From(check, exception) with { Endpoint = Target(endpoint) };
        }
    }

    public static async Task<DiagnosticResult> SshAsync(
        DiagnosticCheck check,
        int port,
        TimeSpan timeout,
        CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        var endpoint = $"Local TCP to 127.0.0.1:{port}";

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, deadline.Token).ConfigureAwait(false);
            using var stream = client.GetStream();
            var line = new StringBuilder();
            // Reads one byte at a time, so each line ends exactly at its newline; bytes are
            // appended as chars without text decoding.
            var buffer = new byte[1];
            // Stops after 4096 bytes in total, after 10 lines not starting with SSH-, or at end of
            // stream; other lines before a banner are skipped.
            for (int lines = 0, count = 0; count < 4096 && lines < 10; count++)
            {
                if (await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false) == 0)
                {
                    break;
                }

                if (buffer[0] == '\n')
                {
                    var greeting = line.ToString().TrimEnd('\r');
                    // Accepts a line such as "SSH-2.0-X" (length 9); the bare prefix "SSH-2.0-"
                    // (length 8) or a line longer than 255 characters is rejected.
                    if (greeting.StartsWith("SSH-2.0-", StringComparison.Ordinal) &&
                        greeting.Length is > 8 and <= 255)
                    {
                        return check.Result(
                            DiagnosticStatus.Passed,
                            "SSH-LISTENER-OK",
                            "An SSH 2.0 server answered on loopback. Login and technician access still need verification.") with
                        {
                            Endpoint = endpoint
                        };
                    }

                    // An SSH line that is not a valid 2.0 banner, such as "SSH-1.5-X", ends
                    // reading and leads to the failed result below.
                    if (greeting.StartsWith("SSH-", StringComparison.Ordinal))
                    {
                        break;
                    }

                    lines++;
                    line.Clear();
                }
                else
                {
                    line.Append((char)buffer[0]);
                }
            }

            // Reached on end of stream, on hitting the byte or line limit, or after a non-2.0 SSH
            // line.
            return check.Result(
                DiagnosticStatus.Failed,
                "SSH-BANNER",
                "The listener did not return a valid SSH 2.0 greeting.",
                "An unrelated listener, incompatible SSH server, or interrupted connection are possible causes.",
                "Check that the intended sshd service owns 127.0.0.1:22 and inspect its logs. Do not expose SSH publicly to fix a tunnel issue.") with
            {
                Endpoint = endpoint
            };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            return DiagnosticErrors.From(check, exception) with { Endpoint = endpoint };
        }
    }
}
