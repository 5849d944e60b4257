/*
 * Serves one fixed reply over HttpListener and keeps the last request body for tests to inspect.
 * The constructor picks a free port, starts listening, points the login URL variable at itself,
 * then loops on a background task until Dispose stops the listener and clears the variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalnoZa.Multiclient.Tests;

/// <summary>
/// Answers every request with one reply on 127.0.0.1 and points MULTICLIENT_LOGIN_URL at itself.
/// </summary>
internal sealed class FakeLoginServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string? LastRequest { get; private set; }

    public FakeLoginServer(string reply)
    {
        // Port 0 makes the system choose a free port. The probe is stopped first so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Environment.SetEnvironmentVariable("MULTICLIENT_LOGIN_URL", $"http://127.0.0.1:{port}/login");
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    LastRequest = await reader.ReadToEndAsync();
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        Environment.SetEnvironmentVariable("MULTICLIENT_LOGIN_URL", null);
    }
}
