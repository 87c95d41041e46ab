using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeBex.Core;
using RalmeBex.Core.Ipc;
using RalmeBex.Core.Models;
using RalmeBex.Core.Xray;

namespace RalmeBex.App.Services;

/// <summary>
/// Сторона приложения у канала службы «RalmeBexService»: движки поднимает служба, сюда
/// приходят её состояния и строки журнала. Связь восстанавливается после перезапуска службы.
/// </summary>
public sealed class ServiceVpnClient : IVpnController
{
    private const string PipeName = "RalmeBexService";
    private const string FailPrefix = "подключение не удалось: ";
    private readonly string _xrayPath = FindEngine("xray");
    private readonly string _singBoxPath = FindEngine("sing-box");
    private readonly object _sync = new();
    private StreamWriter? _writer;
    // The attempt that ConnectAsync or DisconnectAsync waits on, and the state that ends it.
    private TaskCompletionSource? _pending;
    private bool _pendingIsConnect;
    private bool _pendingStarted;
    private string? _failReason;

    public ServiceVpnClient()
    {
        _ = Task.Run(RunAsync);
    }

    public event Action<VpnState>? StateChanged;
    public event Action<string>? Log;

    public VpnState State { get; private set; } = VpnState.Disconnected;
    public ServerProfile? Current { get; private set; }
    public string? EgressIp { get; private set; }
    public int HttpPort => 10809;
    public SplitTunnelConfig? SplitTunnel { get; set; }
    public bool KillSwitch { get; set; }

    public bool BinariesPresent => File.Exists(_xrayPath) && File.Exists(_singBoxPath);

    public XrayStatsClient CreateStatsClient() => new(_xrayPath, 10085);

    /// <summary>Ждёт конца попытки: Connected — успех, Error/Blocked — исключение с причиной из журнала.</summary>
    public async Task ConnectAsync(ServerProfile server, CancellationToken ct = default)
    {
        var done = await SendAsync(new IpcRequest { Cmd = "connect", Server = server, Split = SplitTunnel, KillSwitch = KillSwitch },
            connect: true, ct);
        await done.WaitAsync(ct);
    }

    public async Task DisconnectAsync()
    {
        if (Volatile.Read(ref _writer) is null) return;
        await (await SendAsync(new IpcRequest { Cmd = "disconnect" }, connect: false, default));
    }

    private async Task<Task> SendAsync(IpcRequest request, bool connect, CancellationToken ct)
    {
        // The reader loop may still be taking up the pipe right after start.
        for (var i = 0; i < 30 && Volatile.Read(ref _writer) is null; i++) await Task.Delay(100, ct);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            if (_writer is null) throw new InvalidOperationException("Служба RalmeBexService не запущена — переустановите приложение или запустите службу.");
            _pending?.TrySetCanceled();
            _pending = tcs;
            _pendingIsConnect = connect;
            _pendingStarted = !connect;
            _failReason = null;
            if (connect) Current = request.Server;
            _writer.WriteLine(VpnIpc.Serialize(request));
        }
        return tcs.Task;
    }

    private async Task RunAsync()
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(2000);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                lock (_sync) _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                while (await reader.ReadLineAsync() is { } line)
                    OnEvent(VpnIpc.Deserialize<IpcEvent>(line));
            }
            catch (Exception)
            {
                // нет службы / канал оборвался — пробуем снова
            }
            lock (_sync)
            {
                if (_writer is not null)
                    _pending?.TrySetException(new InvalidOperationException("Связь со службой RalmeBexService потеряна."));
                _writer = null;
            }
            await Task.Delay(1000);
        }
    }

    private void OnEvent(IpcEvent? ev)
    {
        if (ev?.Type == "log" && ev.Line is { } line)
        {
            var at = line.IndexOf(FailPrefix, StringComparison.Ordinal);
            if (at >= 0) lock (_sync) _failReason = line[(at + FailPrefix.Length)..];
            Log?.Invoke(line);
            return;
        }
        if (ev?.Type != "state" || !Enum.TryParse<VpnState>(ev.State, out var state)) return;

        lock (_sync)
        {
            State = state;
            EgressIp = ev.EgressIp;
            // A connect that first takes the old tunnel down still keeps the server it asked for.
            if (state == VpnState.Disconnected && !(_pending is not null && _pendingIsConnect)) Current = null;
        }
        StateChanged?.Invoke(state);

        lock (_sync)
        {
            if (_pending is null) return;
            // A state sent before the service took the request up must not end the attempt:
            // a connect counts only from its own Connecting on.
            if (state is VpnState.Connecting or VpnState.Verifying) { _pendingStarted = true; return; }
            if (!_pendingStarted) return;
            if (_pendingIsConnect && state == VpnState.Connected) _pending.TrySetResult();
            else if (_pendingIsConnect && state is VpnState.Error or VpnState.Blocked)
                _pending.TrySetException(new InvalidOperationException(_failReason ?? $"подключение не удалось ({state})"));
            else if (!_pendingIsConnect && state == VpnState.Disconnected) _pending.TrySetResult();
            else return;
            _pending = null;
        }
    }

    /// <summary>Движки рядом с приложением, в той же раскладке, что у VpnController: bin\name\name.exe или bin\name.exe.</summary>
    private static string FindEngine(string name)
    {
        var binDir = Path.Combine(AppContext.BaseDirectory, "bin");
        var nested = Path.Combine(binDir, name, name + ".exe");
        return File.Exists(nested) ? nested : Path.Combine(binDir, name + ".exe");
    }
}
