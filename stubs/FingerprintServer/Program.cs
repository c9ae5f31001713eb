// Stand-in for the fingerprint server, an outside server that the SDK talks to. It listens on
// 127.0.0.1:443 with TLS (certificate and key PEM files as arguments), answers the configuration
// request with a w made for the session, undoes "ja" of a risk-data post and prints what arrived,
// and prints the proxy-check handle. Anything else gets an error.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var sessions = new ConcurrentDictionary<string, string>();
var listener = new TcpListener(IPAddress.Loopback, 443);
listener.Start();
Console.WriteLine("stand-in fingerprint server on 127.0.0.1:443");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    try
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            tls.AuthenticateAsServer(certificate);
            string head = ReadHead(tls);
            if (head.StartsWith("<handle"))
            {
                Console.WriteLine("proxy check: " + head);
                return;
            }
            string[] lines = head.Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(h => h.Length == 2)
                .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());
            if (headers.GetValueOrDefault("expect") == "100-continue")
            {
                tls.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            var body = new byte[int.Parse(headers.GetValueOrDefault("content-length", "0"))];
            tls.ReadExactly(body);
            string[] target = requestLine[1].Split('?', 2);
            var (status, answer) = (requestLine[0], target[0]) switch
            {
                ("GET", "/fp/mobile/conf") => Configuration(Form(target.Length > 1 ? target[1] : "")),
                ("POST", "/fp/clear.png") => RiskData(Form(Encoding.UTF8.GetString(body))),
                _ => ("404 Not Found", "no such handler"),
            };
            tls.Write(Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(answer)
                + "\r\nConnection: close\r\n\r\n" + answer));
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("connection failed: " + e.Message);
    }
}

(string, string) Configuration(Dictionary<string, string> query)
{
    string org = query.GetValueOrDefault("org_id", ""), session = query.GetValueOrDefault("session_id", "");
    if (!Regex.IsMatch(org, "^[A-Za-z0-9]+$") || session.Length == 0)
    {
        Console.WriteLine("configuration refused: org_id=" + org + " session_id=" + session);
        return ("400 Bad Request", "error=org_id or session_id");
    }
    string w = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    sessions[session] = w;
    Console.WriteLine("configuration for org_id=" + org + " session_id=" + session + " (os=" + query.GetValueOrDefault("os")
        + ", sdk_version=" + query.GetValueOrDefault("sdk_version") + "): w=" + w);
    return ("200 OK", "w=" + WebUtility.UrlEncode(w));
}

(string, string) RiskData(Dictionary<string, string> form)
{
    string session = form.GetValueOrDefault("session_id", "");
    if (session.Length == 0 || !form.TryGetValue("ja", out string ja))
    {
        return ("400 Bad Request", "error=session_id or ja");
    }
    byte[] data = Convert.FromHexString(ja), key = Encoding.UTF8.GetBytes(session);
    for (int i = 0; i < data.Length; i++)
    {
        data[i] ^= key[i % key.Length];
    }
    var received = Form(Encoding.UTF8.GetString(data));
    Console.WriteLine("risk data for org_id=" + form.GetValueOrDefault("org_id") + " session_id=" + session
        + " (w " + (sessions.GetValueOrDefault(session) == received.GetValueOrDefault("w") ? "matches" : "does not match") + " its configuration):");
    foreach (var (name, value) in received)
    {
        Console.WriteLine("  " + name + " = " + (value.Length > 120 ? value[..120] + "..." : value));
    }
    return ("200 OK", "");
}

static Dictionary<string, string> Form(string encoded)
{
    var form = new Dictionary<string, string>();
    foreach (var pair in encoded.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
    {
        form[WebUtility.UrlDecode(pair[0])] = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
    }
    return form;
}

// The request line and headers, up to the blank line; or all that was sent before the client
// closed, for the proxy-check handle.
static string ReadHead(Stream stream)
{
    var head = new List<byte>();
    int b;
    while ((b = stream.ReadByte()) >= 0)
    {
        head.Add((byte)b);
        if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
        {
            return Encoding.UTF8.GetString(head.ToArray(), 0, head.Count - 4);
        }
    }
    return Encoding.UTF8.GetString(head.ToArray());
}
