/*
 * STAND-IN plumbing: the HTTPS proxy side of the Graph and sign-in stand-in. Each client
 * connection starts with "CONNECT host:443"; after the 200 reply the tunnel is served as TLS with
 * the stand-in's certificate, and the HTTP/1.1 requests that come through it (keep-alive, bodies
 * by Content-Length) are answered by the sign-in stand-in or by TenantDirectory, by host.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace GraphStub;

/// <summary>
/// Every access token the sign-in answer issues goes into one set shared by all connections, and
/// each later Graph request is checked against it, so a client must get a token before its first
/// Graph call.
/// </summary>
internal sealed record StubResponse(int Status, string Body, int? RetryAfterSeconds = null);

internal sealed class ProxyServer
{
    internal const string GraphHost = "graph.microsoft.com";
    internal const string LoginHost = "login.microsoftonline.com";

    private readonly TenantDirectory _tenant;
    private readonly X509Certificate2 _certificate;

    /// <summary>Access tokens handed out by the token endpoint; Graph accepts only these.</summary>
    private readonly ConcurrentDictionary<string, bool> _issuedTokens = new();

    internal ProxyServer(TenantDirectory tenant, X509Certificate2 certificate)
    {
        _tenant = tenant;
        _certificate = certificate;
    }

    internal async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                var plain = new HttpReader(network);
                var connect = await plain.ReadHeadAsync();
                var target = connect?.RequestLine.Split(' ');
                if (target is not { Length: 3 } || target[0] != "CONNECT"
                    || !(target[1] == GraphHost + ":443" || target[1] == LoginHost + ":443"))
                {
                    await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }

                await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                using var tls = new SslStream(network);
                await tls.AuthenticateAsServerAsync(_certificate);
                var reader = new HttpReader(tls);
                while (await reader.ReadHeadAsync() is { } head)
                {
                    var body = await reader.ReadBodyAsync(head);
                    var response = Answer(target[1].Split(':')[0], head, body);
                    await WriteResponseAsync(tls, response);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or System.Security.Authentication.AuthenticationException)
            {
                // The client closed the tunnel or refused the handshake; nothing left to answer.
            }
        }
    }

    private StubResponse Answer(string host, RequestHead head, string body)
    {
        var parts = head.RequestLine.Split(' ');
        var (method, target) = (parts[0], parts[1]);
        if (host == LoginHost)
        {
            return AnswerSignIn(method, target, body);
        }

        var auth = head.Headers.GetValueOrDefault("authorization") ?? "";
        // Issued tokens stay valid for the life of the process even though the token answer claims
        // 3599 seconds, whereas real Graph rejects an expired token with 401.
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !_issuedTokens.ContainsKey(auth[7..].Trim()))
        {
            return TenantDirectory.Error(401, "InvalidAuthenticationToken", "Access token is empty or was not issued by this tenant.");
        }

        // Real Graph also accepts other methods, such as PATCH on many resources; here any method
        // but GET gets 405.
        return method == "GET"
            ? _tenant.AnswerGraph(target)
            : TenantDirectory.Error(405, "invalidRequest", "Only GET is served.");
    }

    /// <summary>
    /// Plain sign-in stand-in: instance discovery is not served (the client goes on without it) and
    /// the token endpoint issues an opaque bearer token to the tenant's one registered client id.
    /// The client assertion is not checked.
    /// </summary>
    private StubResponse AnswerSignIn(string method, string target, string body)
    {
        var path = target.Split('?')[0].Trim('/').Split('/');
        if (method != "POST" || path is not [var tenantId, "oauth2", "v2.0", "token"])
        {
            return new StubResponse(404, "{\"error\":\"not_found\"}");
        }

        var form = TenantDirectory.ParseQuery(body);
        // Only the tenant id from tenant.json matches here; real Entra also accepts the tenant's
        // verified domain names in this path segment.
        if (!string.Equals(tenantId, _tenant.TenantId, StringComparison.OrdinalIgnoreCase))
        {
            return SignInError("invalid_request", $"AADSTS90002: Tenant '{tenantId}' not found.");
        }

        // The scope field is never read, whereas the real v2.0 token endpoint rejects a
        // client-credentials request that lacks it.
        if (!string.Equals(form.GetValueOrDefault("client_id"), _tenant.ClientId, StringComparison.OrdinalIgnoreCase))
        {
            return SignInError("unauthorized_client",
                $"AADSTS700016: Application with identifier '{form.GetValueOrDefault("client_id")}' was not found in the directory '{tenantId}'.");
        }

        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _issuedTokens[token] = true;
        var answer = new JsonObject
        {
            ["token_type"] = "Bearer",
            ["expires_in"] = 3599,
            ["ext_expires_in"] = 3599,
            ["access_token"] = token,
        };
        return new StubResponse(200, answer.ToJsonString());
    }

    private static StubResponse SignInError(string error, string description)
        => new(400, new JsonObject { ["error"] = error, ["error_description"] = description }.ToJsonString());

    private static async Task WriteResponseAsync(Stream stream, StubResponse response)
    {
        var bytes = Encoding.UTF8.GetBytes(response.Body);
        var head = new StringBuilder()
            .Append($"HTTP/1.1 {response.Status} {ReasonPhrase(response.Status)}\r\n")
            .Append("Content-Type: application/json; charset=utf-8\r\n")
            .Append($"Content-Length: {bytes.Length}\r\n");
        if (response.RetryAfterSeconds is { } seconds)
        {
            head.Append($"Retry-After: {seconds}\r\n");
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
        await stream.WriteAsync(bytes);
        await stream.FlushAsync();
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        429 => "Too Many Requests",
        _ => "Status",
    };
}

internal sealed record RequestHead(string RequestLine, Dictionary<string, string> Headers);

/// <summary>Reads HTTP/1.1 request heads and Content-Length bodies from a stream, keeping leftover bytes.</summary>
internal sealed class HttpReader(Stream stream)
{
    private readonly byte[] _buffer = new byte[16384];
    private int _start;
    private int _end;

    /// <summary>Returns null when the peer closed the connection before a new request.</summary>
    internal async Task<RequestHead?> ReadHeadAsync()
    {
        var head = new MemoryStream();
        while (true)
        {
            if (_start == _end && !await FillAsync())
            {
                return null;
            }

            head.WriteByte(_buffer[_start++]);
            var length = head.Length;
            if (length >= 4 && head.GetBuffer().AsSpan((int)length - 4, 4).SequenceEqual("\r\n\r\n"u8))
            {
                break;
            }
        }

        var lines = Encoding.ASCII.GetString(head.GetBuffer(), 0, (int)head.Length).Split("\r\n");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
        {
            var colon = line.IndexOf(':');
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        return new RequestHead(lines[0], headers);
    }

    internal async Task<string> ReadBodyAsync(RequestHead head)
    {
        var length = int.Parse(head.Headers.GetValueOrDefault("content-length") ?? "0");
        var body = new byte[length];
        for (var read = 0; read < length; read++)
        {
            if (_start == _end && !await FillAsync())
            {
                throw new IOException("Body ended early.");
            }

            body[read] = _buffer[_start++];
        }

        return Encoding.UTF8.GetString(body);
    }

    private async Task<bool> FillAsync()
    {
        _start = 0;
        _end = await stream.ReadAsync(_buffer);
        return _end > 0;
    }
}
