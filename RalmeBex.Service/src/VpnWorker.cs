/*
 * Hosts the VPN controller and exposes it to one UI client at a time over a named pipe, with one
 * serialized message per line in each direction. ExecuteAsync loops: it creates a pipe, waits for
 * a connection, serves it until the client goes away, clears the client and starts again.
 * Controller events and request replies all go through Send, which writes to the current client
 * under _writeLock and drops messages when none is connected. On shutdown the tunnel is
 * disconnected and the controller disposed.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using RalmeBex.Core;
using RalmeBex.Core.Ipc;

namespace RalmeBex.Service;

/// <summary>
/// One IPC client (the UI) at a time. The worker owns <see cref="VpnController"/>; the
/// pipe lets the UI read state and drive connect/disconnect. Work runs off the pipe read
/// loop so a long connect can't block <c>status</c> queries.
/// </summary>
public sealed class VpnWorker : BackgroundService
{
    private readonly VpnController _vpn;
    /// <summary>
    /// The current client's writer, or null. It is read and changed only under _writeLock because
    /// the serve loop, background connect or disconnect tasks and controller events can all reach
    /// Send.
    /// </summary>
    private StreamWriter? _client;
    private readonly object _writeLock = new();

    // путь к лог-файлу службы
    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RalmeBex", "service.log");

    public VpnWorker()
    {
        string binDir = Path.Combine(AppContext.BaseDirectory, "bin");
        string runDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RalmeBex", "run");
        _vpn = new VpnController(binDir, runDir);
        // Both handlers forward to whichever client is connected at the time; with none, Send
        // discards the message.
        _vpn.StateChanged += _ => SendState();
        _vpn.Log += line => Send(IpcEvent.LogEvent(line));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (Exception ex)
            {
                LogErr("createPipe", ex);
                // A 2-second pause before retrying keeps a persistent pipe-creation failure from
                // spinning the loop.
                await SafeDelay(stoppingToken);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
                await ServeClientAsync(pipe, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the loop; the finally block still runs and clears the
                // client.
                pipe.Dispose();
                break;
            }
            catch (Exception ex)
            {
                LogErr("serve", ex);
            }
            finally
            {
                // The client is cleared before the pipe is disposed, so later events stop writing
                // to the dead stream.
                lock (_writeLock) _client = null;
                pipe.Dispose();
            }
        }

        // Disconnect errors are ignored so the controller is always disposed.
        try { await _vpn.DisconnectAsync(); } catch { }
        _vpn.Dispose();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // Pipe ACLs exist only on Windows; elsewhere the same pipe is made without one.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream("RalmeBexService", PipeDirection.InOut, 4,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
        // Authenticated users get read and write access, and LocalSystem gets full control.
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            "RalmeBexService", PipeDirection.InOut, 4,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            4096, 4096, sec);
    }

    private static void LogErr(string where, Exception ex)
    {
        try
        {
            // The folder is created on each call, and any failure is swallowed so logging can
            // never break the serve loop.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"{DateTimeOffset.Now:O} [{where}] {ex}\n\n");
        }
        catch { }
    }
    
    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // leaveOpen keeps the reader from closing the pipe, which ExecuteAsync disposes.
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, bufferSize: 1024, leaveOpen: true);
        // A BOM-less UTF-8 encoding with AutoFlush sends each line to the UI as soon as it is
        // written.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        lock (_writeLock) _client = writer;

        // A newly connected client receives the current state immediately, without asking for it.
        SendState();

        while (!ct.IsCancellationRequested && pipe.IsConnected)
        {
            string? line = await reader.ReadLineAsync(ct);
            // A null line means the client closed its end.
            if (line is null) break;
            HandleRequest(line);
        }
    }

    private void HandleRequest(string line)
    {
        IpcRequest? req;
        // Unparseable lines are ignored without any reply.
        try { req = VpnIpc.Deserialize<IpcRequest>(line); }
        catch { return; }
        if (req is null) return;

        switch (req.Cmd)
        {
            // A connect request without a server matches no case and is ignored. The split and
            // kill-switch flags are set before the connect starts.
            case "connect" when req.Server is not null:
                _vpn.SplitTunnel = req.Split;
                _vpn.KillSwitch = req.KillSwitch;
                // Running on the thread pool keeps the read loop free for status requests. Errors
                // are swallowed, so the UI learns the outcome only through controller events.
                _ = Task.Run(async () => { try { await _vpn.ConnectAsync(req.Server); } catch { } });
                break;

            case "disconnect":
                _ = Task.Run(async () => { try { await _vpn.DisconnectAsync(); } catch { } });
                break;

            case "status":
                SendState();
                break;
        }
    }

    private void SendState()
    {
        // Sends the state name, the egress IP and the current server's label, or null when there
        // is no current server.
        Send(IpcEvent.StateEvent(_vpn.State.ToString(), _vpn.EgressIp,
            _vpn.Current?.DisplayLabel));
    }

    private void Send(IpcEvent ev)
    {
        lock (_writeLock)
        {
            if (_client is null) return;
            // A write failure drops the client, so further sends do nothing until the next
            // connection.
            try { _client.WriteLine(VpnIpc.Serialize(ev)); }
            catch { _client = null; }
        }
    }

    private static async Task SafeDelay(CancellationToken ct)
    {
        // Cancellation ends the wait early without throwing.
        try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { }
    }
}
