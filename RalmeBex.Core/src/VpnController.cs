using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using RalmeBex.Core.Models;
using RalmeBex.Core.Process;
using RalmeBex.Core.Tun;
using RalmeBex.Core.Util;
using RalmeBex.Core.Xray;

namespace RalmeBex.Core;

[SupportedOSPlatform("windows")]
public sealed class VpnController : IVpnController, IDisposable {
    private readonly string _xrayPath;
    private readonly string _singBoxPath;
    private readonly string _binDir;
    private readonly string _workDir;
    private readonly JobObject _job;
    private ManagedProcess? _xray;
    private ManagedProcess? _singBox;
    private readonly object _lifecycle = new();
    private int _crashHandling;
    /// <summary>подпись конфига, с которым поднят TUN: для смены сервера он не меняется и не перезапускается</summary>
    private string? _tunSignature;
    private bool _tunIsBlock;

    /// <summary>Порты: по умолчанию стандартные для v2ray-подобных (10808/10809).</summary>
    public int SocksPort { get; init; } = 10808;
    public int HttpPort { get; init; } = 10809;
    public int ApiPort { get; init; } = 10085;

    public event Action<VpnState>? StateChanged;
    public event Action<string>? Log;

    public SplitTunnelConfig? SplitTunnel { get; set; }
    public bool KillSwitch { get; set; }
    public VpnState State { get; private set; } = VpnState.Disconnected;
    public ServerProfile? Current { get; private set; }

    /// <summary>Внешний IP сервера по результату проверки при подключении. null — до проверки/при её провале.</summary>
    public string? EgressIp { get; private set; }

    /// <summary>
    /// Дождаться подтверждения, что трафик идёт через туннель, до SetState(Connected).
    /// Проверка пропускается при смене сервера с сохранённым TUN и в режиме
    /// «только эти сайты через VPN», где обычный трафик идёт мимо VPN.
    /// </summary>
    public bool VerifyTunnelBeforeConnected { get; init; }

    public VpnController(string binDir, string workDir) {
        _binDir = binDir;
        _xrayPath = Path.Combine(binDir, "xray", "xray.exe");
        if (!File.Exists(_xrayPath)) _xrayPath = Path.Combine(binDir, "xray.exe");
        _singBoxPath = Path.Combine(binDir, "sing-box", "sing-box.exe");
        if (!File.Exists(_singBoxPath)) _singBoxPath = Path.Combine(binDir, "sing-box.exe");
        _workDir = workDir;
        Directory.CreateDirectory(_workDir);
        _job = new JobObject();
    }

    public async Task ConnectAsync(ServerProfile server, CancellationToken ct = default) {
        bool isHy2 = server.Protocol == ProxyProtocol.Hysteria2;
        // Кил-свич при неудаче включается, только если VPN был поднят (подключён или в блокировке).
        bool wasAlive = State is VpnState.Connected or VpnState.Blocked;
        // isHy2 учитывается и здесь: иначе переход hysteria2→(xray→hy2) при сохранённом _tunSignature
        // (TUN уже поднят для hy2) триггерит PatchOutbound в уже работающем конфиге и digest mismatch
        // → падение движка при каждом переходе в/из hysteria2.
        // Полный конфиг строим один раз: для сравнения со свежей подписью и как образ TUN.
        string CfgFor(bool block) => new SingBoxConfigBuilder {
            XraySocksPort = SocksPort, SplitTunnel = SplitTunnel, InterfaceName = "Rebirth",
            Hysteria2Server = isHy2 ? server : null, BlockMode = block
        }.Build();
        string fullCfg = CfgFor(false);
        // Решение «TUN останется» и выбор кандидата на снос — под той же блокировкой, что смена
        // _tunSignature/_singBox в конце Connect.
        bool tunReuse;
        ManagedProcess? staleBlock = null;
        lock (_lifecycle) {
            // Server switch keeps the running sing-box only when the freshly built config matches
            // the one the TUN was started with; a block-mode TUN or a hysteria2 target always
            // forces a rebuild, since hysteria2 lives inside the sing-box config itself.
            tunReuse = State == VpnState.Connected && !isHy2 && !_tunIsBlock
                && _singBox is { IsRunning: true } && _tunSignature == fullCfg;
            // Заглушка кил-свича забирается под блокировкой вместе с решением: она держится,
            // пока не поднимется xray, и снимается перед запуском нового TUN.
            if (!tunReuse && State == VpnState.Blocked && _singBox is { IsRunning: true }) {
                staleBlock = _singBox;
                _singBox = null;
            }
        }

        // When the kill-switch placeholder was taken over above, the engines are not torn down
        // here: DisconnectAsync would stop the placeholder's replacement state and open the
        // internet before xray is listening.
        if (!tunReuse && staleBlock == null && (State is VpnState.Connected or VpnState.Connecting or VpnState.Verifying
                or VpnState.Blocked)) {
            await DisconnectAsync(); // ждём Task с остановкой движков
        }

        // Сиротами считаются только процессы ЧУЖИХ прошлых запусков. Свои живые процессы
        // определяются по PID и не трогаются. MainModule имеет смысл только для сиротского сбора, где он единственный критерий.
        var keepPids = new HashSet<int>();
        lock (_lifecycle) {
            if (tunReuse) {
                if (_singBox?.Pid is int tunPid) keepPids.Add(tunPid);
                if (_xray?.Pid is int xrayPid) keepPids.Add(xrayPid);
            }
        }
        if (staleBlock?.Pid is int blockPid) keepPids.Add(blockPid);
        // Pids of the engines being kept, and of the placeholder, are excluded so that only
        // processes from earlier runs started from the bin folder are killed.
        KillOrphans(keepPids);
        // Reset before new engines start, so a crash of the new xray or sing-box is handled again;
        // otherwise a crash from the previous session would silence all later ones.
        Interlocked.Exchange(ref _crashHandling, 0);
        SetState(VpnState.Connecting);
        Current = server;
        var sw = Stopwatch.StartNew();
        void Step(string m) => Log?.Invoke($"[controller] {sw.ElapsedMilliseconds} ms · {m}");
        if (tunReuse) Step("смена сервера: TUN остаётся, перезапускаю только xray");
        else if (staleBlock != null) Step("выход из блокировки: TUN-заглушка держится, пока не поднимется xray");

        // Внешний IP ДО TUN: эталон для проверки ниже (после поднятия TUN
        // совпадение с egress означало бы просто VPN у всех без утечки).
        string? preIp = null;
        // The provider IP is only measured when the TUN is not already up: with a reused TUN or a
        // live placeholder the request would go through the tunnel or be blocked, and the
        // reference would be useless.
        if (VerifyTunnelBeforeConnected && !tunReuse && staleBlock == null) {
            try { using var v = new ConnectivityVerifier(HttpPort); preIp = await v.GetSystemIpAsync(ct); Step($"исходный IP провайдера: {preIp ?? "не определён"}"); }
            catch { /* без эталона проверка сведётся к подтверждённому egress */ }
        }

        try {
            // hysteria2 — свой протокол (QUIC): xray его не умеет, в sing-box он идёт напрямую.
            if (!isHy2) {
                var b = new XrayConfigBuilder { SocksPort = SocksPort, HttpPort = HttpPort, ApiPort = ApiPort };
                var cfg = b.Build(server);
                string cfgPath = Path.Combine(_workDir, "xray.config.json");
                await File.WriteAllTextAsync(cfgPath, cfg, ct);
                // если применили роутинг из подписки, это нужно видеть в журнале
                if (b.UsedSubscriptionRouting) Step("применён роутинг из подписки (geosite/geoip)");
                // The old xray is stopped before the new one starts because both bind the same
                // SOCKS, HTTP and API ports.
                lock (_lifecycle) { try { _xray?.Stop(); } catch { } _xray?.Dispose(); _xray = null; }

                string assetDir = Path.GetDirectoryName(_xrayPath) ?? _binDir;
                // XRAY_LOCATION_ASSET points at the folder that holds xray.exe, so geosite/geoip
                // files are found there whichever of the two layouts was detected.
                var newXray = new ManagedProcess("xray", _xrayPath, $"run -c \"{cfgPath}\"", _workDir, _job) {
                    EnvironmentVariables = new() { ["XRAY_LOCATION_ASSET"] = assetDir },
                };
                newXray.LogReceived += l => Log?.Invoke(l);
                newXray.Crashed += () => OnEngineCrashed("xray");
                lock (_lifecycle) _xray = newXray;
                newXray.Start();

                // Waits up to 8000 ms for the SOCKS port; the message distinguishes a process that
                // exited from one that runs but never opened the port.
                if (!await PortProbe.WaitForListeningAsync(SocksPort, 8000, ct))
                    throw new InvalidOperationException(
                        (newXray.IsRunning
                            ? "xray запущен, но SOCKS-порт не открылся — проверь конфиг сервера в журнале"
                            : "xray не запустился — проверь журнал (битый конфиг / блокировка antivirus)") +
                        $" (порт {SocksPort})");
                Step("xray слушает SOCKS");
            }

            ManagedProcess? newSb;
            // TUN остаётся прежним — берём текущий sing-box.
            if (tunReuse) { lock (_lifecycle) { newSb = _singBox; } }
            else {
            // Заглушка кил-свича снимается только сейчас, когда xray уже слушает:
            // так интернет не открывается раньше времени.
            if (staleBlock != null) {
                // The placeholder is removed only after xray listens, so traffic is blocked until
                // the real TUN can take over, then the new TUN is started right after.
                try { staleBlock.Stop(); } catch { }
                staleBlock.Dispose();
                staleBlock = null;
                Step("TUN-заглушка снята");
            }

            // A random six-hex suffix gives each TUN its own interface name, e.g. Rebirth3fa9c1,
            // so it does not collide with an adapter still being released by a stopped sing-box.
            string iface = "Rebirth" + Guid.NewGuid().ToString("N")[..6];
            string sbCfg = new SingBoxConfigBuilder {
                XraySocksPort = SocksPort, SplitTunnel = SplitTunnel, InterfaceName = iface,
                Hysteria2Server = isHy2 ? server : null
            }.Build();
            string sbPath = Path.Combine(_workDir, "singbox.config.json");
            await File.WriteAllTextAsync(sbPath, sbCfg, ct);
            newSb = new ManagedProcess("sing-box", _singBoxPath, $"run -c \"{sbPath}\"", _workDir, _job);
            newSb.LogReceived += l => Log?.Invoke(l);
            newSb.Crashed += () => OnEngineCrashed("sing-box");
            // The signature is set to the config built with the fixed name "Rebirth", not sbCfg
            // with the random name, so the next ConnectAsync can compare configs built the same
            // way.
            lock (_lifecycle) { _singBox = newSb; _tunSignature = fullCfg; _tunIsBlock = false; }
            newSb.Start();
            Step($"TUN запущен ({(isHy2 ? "hysteria2 — без xray" : "xray+tun")})");
            } // конец ветки «TUN не переиспользуется»

            if (!newSb.IsRunning)
                throw new InvalidOperationException("sing-box TUN не запустился (нужны права администратора / wintun.dll рядом с sing-box.exe — см. журнал)");

            // VPN считается подключённым ТОЛЬКО если сервер реально пропускает трафик
            SetState(VpnState.Verifying);
            using (var verifier = new ConnectivityVerifier(HttpPort)) {
                string? ip = await verifier.WaitProxyReachableAsync(TimeSpan.FromSeconds(10), Log, ct);
                // A null IP means the proxy never answered within 10 s; checking newSb first
                // reports an engine crash rather than blaming the server.
                if (ip == null) {
                    // различаем «движок не поднялся / sing-box упал» и «сервер мёртв / подписка истекла»
                    if (!newSb.IsRunning) throw new InvalidOperationException("sing-box TUN упал во время проверки — см. журнал");
                    throw new InvalidOperationException("сервер не пропускает трафик — подписка истекла/исчерпана или сервер недоступен");
                }
                Step($"сервер пропускает трафик · egress IP {ip}");
                EgressIp = ip;
            }

            // Перехват через TUN проверяем, если не включён режим «только эти сайты через VPN»:
            // в нём обычный трафик идёт мимо VPN.
            bool verifiedAfterTun = VerifyTunnelBeforeConnected && !tunReuse
                && SplitTunnel is not { Mode: SplitTunnelMode.OnlyTheseViaVpn };
            if (verifiedAfterTun) {
                using var verifier = new ConnectivityVerifier(HttpPort);
                string? via = await verifier.WaitUntilTunnelEffectiveAsync(preIp, TimeSpan.FromSeconds(20), Log, ct);
                // Failing to confirm interception within 20 s is not fatal while sing-box still
                // runs; only a dead sing-box aborts the connection.
                if (via == null) {
                    if (!newSb.IsRunning) throw new InvalidOperationException("sing-box TUN упал во время проверки — см. журнал");
                    Log?.Invoke("[controller] не удалось подтвердить перехват трафика за 20с, но движки работают — продолжаю. Проверь свой IP вручную.");
                } else Step($"трафик идёт через VPN · IP {via}");
            }

            SetState(VpnState.Connected);
        } catch (Exception ex) {
            Log?.Invoke($"[controller] подключение не удалось: {ex.Message}");
            // The placeholder is no longer referenced by _singBox, so StopEnginesAsync would not
            // see it; it must be stopped here or it would keep blocking traffic.
            try { staleBlock?.Stop(); } catch { } staleBlock?.Dispose(); // процесс блока без подписки — Disconnect его больше не увидит
            // Kill switch applies only if a tunnel was up before this call, so a first failed
            // connect ends in Error with the internet open rather than blocked.
            if (wasAlive && KillSwitch) await EngageKillSwitchAsync("подключение не удалось");
            else await TeardownAsync(VpnState.Error);
            throw;
        }
    }

    public Task DisconnectAsync() => TeardownAsync(VpnState.Disconnected);

    private async Task StopEnginesAsync() {
        // lock внутри Task.Run: блокировка на потоке пула, не на потоке вызывающего (UI)
        await Task.Run(() => {
            // sing-box is stopped before xray so the TUN never routes into a SOCKS port that has
            // already gone away.
            lock (_lifecycle) {
                try { _singBox?.Stop(); } catch { }
                _singBox?.Dispose(); _singBox = null;
                _tunSignature = null;
                _tunIsBlock = false;
                try { _xray?.Stop(); } catch { }
                _xray?.Dispose(); _xray = null;
            }
        });
    }

    // Единая схема штатного завершения (как у отключения из UI): движки останавливаются строго
    // последовательно — так маршрутом TUN управляет только один процесс.
    private async Task TeardownAsync(VpnState finalState) {
        await StopEnginesAsync();
        if (finalState == VpnState.Disconnected) Current = null;
        EgressIp = null;
        SetState(finalState);
    }

    /// <summary>
    /// Кил-свич: движки останавливаются, но вместо них поднимается TUN-заглушка
    /// (блокирует весь трафик), пока пользователь сам не отключится.
    /// </summary>
    private async Task EngageKillSwitchAsync(string reason) {
        await StopEnginesAsync();
        EgressIp = null;
        Log?.Invoke($"[controller] {reason} — кил-свич: держу блокировку вместо открытого интернета");
        try {
            string iface = "RebirthBlock" + Guid.NewGuid().ToString("N")[..6];
            string cfg = new SingBoxConfigBuilder { XraySocksPort = SocksPort, SplitTunnel = SplitTunnel, InterfaceName = iface, BlockMode = true }.Build();
            string cfgPath = Path.Combine(_workDir, "singbox.block.json");
            await File.WriteAllTextAsync(cfgPath, cfg);
            var block = new ManagedProcess("sing-box", _singBoxPath, $"run -c \"{cfgPath}\"", _workDir, _job);
            block.LogReceived += l => Log?.Invoke(l);
            block.Crashed += OnBlockTunCrashed;
            // _tunIsBlock marks this sing-box as the placeholder, so ConnectAsync never reuses it
            // as a working tunnel and instead takes it over as staleBlock.
            lock (_lifecycle) { _singBox = block; _tunSignature = null; _tunIsBlock = true; }
            block.Start();
            // 1500 ms gives the placeholder time to install routes before IsRunning is checked and
            // Blocked is reported.
            await Task.Delay(1500); // дать маршрутам подняться
            if (!block.IsRunning) throw new InvalidOperationException("sing-box в режиме заглушки не запустился — см. журнал");
            SetState(VpnState.Blocked);
        } catch (Exception ex) {
            Log?.Invoke($"[controller] кил-свич не удался: {ex.Message} — интернет открыт");
            await TeardownAsync(VpnState.Error);
        }
    }

    // Падение заглушки кил-свича сводится к полному штатному завершению — иначе интернет
    // остался бы открытым при Blocked.
    private void OnBlockTunCrashed() {
        Log?.Invoke("[controller] TUN-заглушка кил-свича упала и не восстановилась — интернет открыт");
        // Runs on the pool because the crash callback comes from the process wrapper and teardown
        // locks _lifecycle.
        _ = Task.Run(() => TeardownAsync(VpnState.Error));
    }

    /// <summary>Движок упал и не восстановился: при кил-свиче — стоять насмерть, иначе штатно отключиться.</summary>
    private void OnEngineCrashed(string who) {
        // могут упасть оба подряд (xray → снос TUN): обрабатываем ровно одно падение
        if (Interlocked.Exchange(ref _crashHandling, 1) == 1) return;
        // The first crash wins; the second engine dying as a consequence is ignored by the
        // exchange above.
        if (KillSwitch) { _ = Task.Run(() => EngageKillSwitchAsync($"{who} крашнулся и не восстановился")); return; }
        Log?.Invoke($"[controller] {who} крашнулся и не восстановился — отключаю VPN");
        _ = Task.Run(() => TeardownAsync(VpnState.Error));
    }

    // Убивает оставшиеся от прошлых запусков xray/sing-box из нашей папки bin, кроме процессов из keep.
    private void KillOrphans(IReadOnlySet<int>? keep = null) {
        foreach (var name in new[] { "xray", "sing-box" }) {
            System.Diagnostics.Process[] ps;
            try { ps = System.Diagnostics.Process.GetProcessesByName(name); } catch { continue; }
            foreach (var p in ps) {
                try {
                    if (keep != null && keep.Contains(p.Id)) continue;
                    string? path = p.MainModule?.FileName; // чужие процессы из нашей папки bin → сироты
                    // Only executables under the bin folder are killed, so xray or sing-box copies
                    // from other locations are left alone; MainModule may throw for
                    // foreign-session processes, which the catch skips.
                    if (path != null && path.StartsWith(_binDir, StringComparison.OrdinalIgnoreCase)) {
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(3000);
                        Log?.Invoke($"[controller] убит осиротевший {name} (pid {p.Id})");
                    }
                } catch {
                    // нет доступа / уже умер — не страшно
                } finally { p.Dispose(); }
            }
        }
    }

    // Клиент статистики xray через API-порт.
    public XrayStatsClient CreateStatsClient() => new XrayStatsClient(_xrayPath, ApiPort);

    public bool BinariesPresent => File.Exists(_xrayPath) && File.Exists(_singBoxPath);
    public string XrayPath => _xrayPath;
    public string SingBoxPath => _singBoxPath;

    private void SetState(VpnState s) { State = s; StateChanged?.Invoke(s); }

    public void Dispose() {
        try {
            lock (_lifecycle) { _singBox?.Dispose(); _xray?.Dispose(); }
        } finally {
            _job.Dispose();
        }
    }
}
