/*
 * Runs a minimal SMTP server on loopback so mail-sending code can be tested end to end. The
 * constructor starts the listener and a background accept loop, and each connection is served on
 * its own task. Received messages are parsed with MimeKit into a shared list guarded by a lock,
 * and Messages hands out a copy of it. Dispose stops the listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace DaldaRia.Tests;

/// <summary>The tests' mail server on 127.0.0.1: answers HELO/EHLO, MAIL, RCPT, DATA and QUIT
/// (no extensions, no TLS) and keeps every message it receives.</summary>
internal sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which ConfigJson reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<MimeMessage> _messages = [];

    public SmtpSink()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>
    /// The copy is taken under the lock, so callers can enumerate it while sessions keep adding.
    /// </summary>
    public List<MimeMessage> Messages { get { lock (_messages) return [.. _messages]; } }

    /// <summary>The "mail" key of config.json (with its leading comma) for provider smtp pointing here.</summary>
    public string ConfigJson =>
        $$""","mail":{"provider":"smtp","mittente":"daldaria@prova.it","destinatari":"ufficio@prova.it","smtp_host":"127.0.0.1","smtp_porta":{{((IPEndPoint)_listener.LocalEndpoint).Port}},"smtp_sicurezza":"nessuna"}""";

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Once Dispose stops the listener, the pending accept throws and the loop exits
            // quietly.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            // Not awaited, so a slow session never holds up accepting the next client.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        // Latin1 maps each byte to one char and back, so 8-bit message bytes reach MimeKit
        // unchanged.
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 sink");
        while (await reader.ReadLineAsync() is { } line)
        {
            // Only the command word counts, in any case. Every command but DATA and QUIT gets "250
            // ok".
            switch (line.Split(' ')[0].ToUpperInvariant())
            {
                case "DATA":
                    await writer.WriteLineAsync("354 end with <CRLF>.<CRLF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } l && l != ".")
                        data.Append(l.StartsWith("..") ? l[1..] : l).Append("\r\n");
                    lock (_messages) _messages.Add(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
                    await writer.WriteLineAsync("250 kept");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 bye");
                    // Returning disposes the client through the using declaration above.
                    return;
                default:
                    await writer.WriteLineAsync("250 ok");
                    break;
            }
        }
    }

    /// <summary>
    /// Only the listener is stopped. Sessions already running continue until their client
    /// disconnects or sends QUIT.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
