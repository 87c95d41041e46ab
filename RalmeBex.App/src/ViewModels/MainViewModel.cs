/*
 * Runs the main window of a VPN client. It loads the saved configuration, rebuilds the server list
 * from subscription URLs, and connects and disconnects through an IVpnController, exposing all of
 * this as bindable properties and RelayCommands. State changes from the controller are marshalled
 * to the UI dispatcher and turned into status flags, the start or stop of the statistics and
 * health timers, and a tray notification. Four DispatcherTimers share the view-model's fields:
 * one-second traffic polling, a 20-second health probe that can trigger reconnects, a 30-minute
 * subscription auto-update check, and a five-second banner auto-hide. Each settings change writes
 * through to AppConfig and calls Save at once, and split-tunnel edits keep the config list and the
 * bound SplitApps collection in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using RalmeBex.App.Services;
using RalmeBex.Core;
using RalmeBex.Core.Models;
using RalmeBex.Core.Subscription;
using RalmeBex.Core.Update;
using RalmeBex.Core.Util;
using RalmeBex.Core.Xray;

namespace RalmeBex.App.ViewModels;

/// <summary>Главный view-model: оболочка UI поверх <see cref="IVpnController"/>.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Loaded once in the constructor and then changed in place. Each setter and command that edits
    /// it calls Save immediately, so the file follows the UI.
    /// </summary>
    private readonly AppConfig _config;
    private readonly IVpnController _vpn;
    private readonly XrayStatsClient _stats;
    private readonly DispatcherTimer _statsTimer;
    private readonly DispatcherTimer _autoUpdateTimer;
    private readonly DispatcherTimer _bannerTimer;
    private readonly DispatcherTimer _healthTimer;
    /// <summary>
    /// Captured from Application.Current during construction, so the view-model must be created
    /// after the WPF Application exists. Controller events, log lines and collection edits are run
    /// through it.
    /// </summary>
    private readonly Dispatcher _ui = Application.Current.Dispatcher;

    /// <summary>
    /// Counts consecutive failed health probes. It is reset by a successful probe, on entering
    /// Connected, on a manual connect from ToggleConnectionAsync, and after it reaches the
    /// threshold of two.
    /// </summary>
    private int _healthFails;
    /// <summary>
    /// Counts reconnects started by the health check. After three, the next lost connection
    /// disconnects instead of retrying. It is cleared by a successful probe or a manual connect.
    /// </summary>
    private int _autoReconnects;

    /// <summary>
    /// Holds the previous cumulative traffic counters. PollStatsAsync subtracts them from the next
    /// reading and divides by the time since _lastSnapshotAt to get per-second speeds.
    /// </summary>
    private TrafficSnapshot _lastSnapshot;
    private DateTimeOffset _lastSnapshotAt;
    private bool _bannerVisible;
    private string _bannerText = "";
    /// <summary>
    /// Set only by ShowBanner, which callers pass "info", "warn" or "error".
    /// </summary>
    private string _bannerKind = "info";

    public string BannerText
    {
        get => _bannerText;
        private set => SetField(ref _bannerText, value);
    }

    public bool BannerVisible
    {
        get => _bannerVisible;
        private set => SetField(ref _bannerVisible, value);
    }

    public string BannerKind
    {
        get => _bannerKind;
        private set => SetField(ref _bannerKind, value);
    }

    public RelayCommand DismissBannerCommand { get; }

    /// <summary>
    /// Stop followed by Start restarts the five-second countdown, so a message that replaces an
    /// older one gets its full display time.
    /// </summary>
    private void ShowBanner(string text, string kind = "info")
    {
        BannerText = text;
        BannerKind = kind;
        BannerVisible = true;
        _bannerTimer.Stop();
        _bannerTimer.Start();
    }

    /// <summary>
    /// Also used as the timer's Tick handler. Stopping the timer there makes each ShowBanner
    /// produce a single automatic hide.
    /// </summary>
    private void HideBanner()
    {
        _bannerTimer.Stop();
        BannerVisible = false;
    }

    // ── Навигация / команды ───────────────────────────────────────
    public RelayCommand AddSubscriptionCommand { get; }
    public RelayCommand UpdateSubscriptionsCommand { get; }
    public RelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public RelayCommand ToggleConnectionCommand { get; }
    public RelayCommand PingAllCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowHomeCommand { get; }
    public RelayCommand PickServerCommand { get; }
    public RelayCommand CopyLogCommand { get; }
    public RelayCommand SaveLogCommand { get; }
    public RelayCommand ClearLogCommand { get; }
    public RelayCommand OpenLinkCommand { get; }
    public RelayCommand AddPresetCommand { get; }
    public RelayCommand CheckUpdateCommand { get; }
    public RelayCommand InstallUpdateCommand { get; }

    /// <summary>
    /// Read from the entry assembly, falling back to 0.0.0 when there is no entry assembly or it
    /// has no version.
    /// </summary>
    private static readonly Version AppVersion =
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
    /// <summary>
    /// Hosts accepted for subscription URLs. A host must equal one of these or be a subdomain of
    /// one.
    /// </summary>
    private static readonly string[] AllowedSubscriptionDomains = ["provider-one.example", "provider-two.example"];

    /// <summary>Список разрешённых доменов подписки для сообщений в UI.</summary>
    private static string AllowedSubscriptionDomain => string.Join(", ", AllowedSubscriptionDomains);

    /// <summary>Хост подписки должен быть из разрешённых доменов. Проверка по суффиксу (границе домена).</summary>
    private static bool IsAllowedSubscriptionHost(string host)
    {
        // Case, surrounding whitespace and a trailing root dot are normalised before comparing.
        // For example, "Sub.Provider-One.Example." becomes "sub.provider-one.example", which ends
        // with ".provider-one.example" and passes. "xprovider-one.example" fails because a dot is
        // required in front of the suffix.
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (var d in AllowedSubscriptionDomains)
            if (host == d || host.EndsWith("." + d, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// MinValue makes the first auto-update tick eligible. Every refresh, manual or automatic, sets
    /// this to UtcNow, so the 12-hour interval counts from the latest one.
    /// </summary>
    private DateTimeOffset _lastAutoUpdate = DateTimeOffset.MinValue;

    /// <summary>
    /// Builds everything synchronously, then starts InitialLoadAsync without awaiting it, so the
    /// window can appear while subscriptions are fetched. Commands that are not get-only properties
    /// are assigned here as well, so they are never null once construction ends.
    /// </summary>
    public MainViewModel()
    {
        _config = AppConfig.Load();
        // Used only in the log message below that says where the engine binaries are expected.
        var baseDir = System.IO.Path.Combine(AppContext.BaseDirectory, "bin");

        _vpn = new ServiceVpnClient();

        // The event argument is ignored, and OnStateChanged re-reads _vpn.State. Invoke runs that
        // work synchronously on the UI thread, so bound properties change there.
        _vpn.StateChanged += _ => _ui.Invoke(OnStateChanged);
        _vpn.Log += AppendLog;
        _stats = _vpn.CreateStatsClient();

        // ── команды ──
        AddSubscriptionCommand = new RelayCommand(AddSubscriptionAsync);
        UpdateSubscriptionsCommand = new RelayCommand(UpdateSubscriptionsAsync);
        RemoveSubscriptionCommand = new RelayCommand(RemoveSubscriptionAsync);
        CancelRemoveSubscriptionCommand = new RelayCommand(() => IsConfirmingRemoveSubscription = false);
        // These predicates are re-queried only when the setters of SelectedServer, IsConnected and
        // IsBusy call RaiseCanExecuteChanged.
        ConnectCommand = new RelayCommand(ConnectAsync, () => SelectedServer != null && !IsBusy);
        DisconnectCommand = new RelayCommand(DisconnectAsync, () => IsConnected);
        ToggleConnectionCommand = new RelayCommand(ToggleConnectionAsync,
            () => !IsBusy && (IsConnected || SelectedServer != null));
        PingAllCommand = new RelayCommand(PingAllAsync);
        ShowSettingsCommand = new RelayCommand(() => CurrentView = "Settings");
        ShowHomeCommand = new RelayCommand(() => CurrentView = "Home");
        PickServerCommand = new RelayCommand(PickServerAsync);
        CopyLogCommand = new RelayCommand(CopyLog);
        SaveLogCommand = new RelayCommand(SaveLog);
        ClearLogCommand = new RelayCommand(() => LogLines.Clear());
        OpenLinkCommand = new RelayCommand(OpenLink);
        DismissBannerCommand = new RelayCommand(HideBanner);
        ShowTabSubscriptionCommand = new RelayCommand(() => SettingsTab = "Subscription");
        ShowTabRoutingCommand = new RelayCommand(() => SettingsTab = "Routing");
        ShowTabGeneralCommand = new RelayCommand(() => SettingsTab = "General");
        OpenRoutingCommand = new RelayCommand(() => { SettingsTab = "Routing"; CurrentView = "Settings"; });
        // The Kill Switch block is released by an ordinary disconnect.
        ReleaseKillSwitchCommand = new RelayCommand(DisconnectAsync);

        ToggleSettingsCommand = new RelayCommand(() => CurrentView = IsSettings ? "Home" : "Settings");
        // Closes the process picker first if it is open, and only otherwise leaves Settings. On
        // Home with no picker open it does nothing.
        EscapeCommand = new RelayCommand(() =>
        {
            if (IsProcessPickerOpen) IsProcessPickerOpen = false;
            else if (IsSettings) CurrentView = "Home";
        });

        // The default view is the one WPF uses for any binding to Servers, so the search filter
        // applies wherever that collection is bound.
        ServersView = CollectionViewSource.GetDefaultView(Servers);
        ServersView.Filter = o => o is ServerItem it && MatchesServerSearch(it);

        DeviceId = RalmeBex.Core.Util.DeviceId.Get();
        AddPresetCommand = new RelayCommand(AddPreset);
        CheckUpdateCommand = new RelayCommand(() => CheckForUpdatesAsync(false));
        InstallUpdateCommand = new RelayCommand(InstallUpdateAsync);

        AddAppByFileCommand = new RelayCommand(PickAppFile);
        RemoveAppCommand = new RelayCommand(RemoveApp);
        RemoveAppByNameCommand = new RelayCommand(RemoveAppByName);
        ClearAppsCommand = new RelayCommand(ClearApps);

        OpenProcessPickerCommand = new RelayCommand(() => IsProcessPickerOpen = true);
        CloseProcessPickerCommand = new RelayCommand(() => IsProcessPickerOpen = false);
        AddProcessCommand = new RelayCommand(AddProcess);
        // Seeds the bound list from the saved config. From here on, AddAppNormalized,
        // RemoveAppNormalized and ClearApps keep the two in step.
        foreach (var p in _config.SplitTunnel.Apps) SplitApps.Add(p);

        // Started and stopped only by OnStateChanged, so it runs only while the state is
        // Connected.
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statsTimer.Tick += async (_, _) => await PollStatsAsync();

        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _bannerTimer.Tick += (_, _) => HideBanner();

        // Also started on Connected and stopped on every other state.
        _healthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _healthTimer.Tick += async (_, _) => await HealthCheckTickAsync();

        // This timer runs for the life of the view-model. MaybeAutoUpdateAsync decides on each
        // tick whether 12 hours have passed.
        _autoUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _autoUpdateTimer.Tick += async (_, _) => await MaybeAutoUpdateAsync();
        _autoUpdateTimer.Start();

        // The missing engines are only reported here. ConnectAsync checks BinariesPresent again
        // and refuses to connect.
        if (!_vpn.BinariesPresent)
            AppendLog("[!] Не найдены движки. Положи xray.exe и sing-box.exe (+wintun.dll) в:\n    " + baseDir);

        // Started as a discarded task because a constructor cannot await.
        _ = InitialLoadAsync();
    }


    /// <summary>Запуск при открытии: если есть подписка — сразу обновляем серверы,
    /// выбираем последний использованный и (по настройке) подключаемся.</summary>
    private async Task InitialLoadAsync()
    {
        // The update check runs alongside the refresh and is silent, so it touches the UI only
        // when a newer version is found.
        _ = CheckForUpdatesAsync(silent: true);

        // With no subscription there is nothing to refresh, and auto-connect is skipped because no
        // server can be selected.
        if (_config.Subscriptions.Count == 0) return;

        // Awaited so that Servers is filled before the saved selection is looked up.
        await UpdateSubscriptionsAsync();

        // Восстановить последний выбранный сервер.
        var lastId = _config.SelectedServerId;
        if (lastId != null)
        {
            var match = Servers.FirstOrDefault(s => s.Profile.Id == lastId);
            // The saved server is restored only if it is still present and selectable. Otherwise the
            // choice made during the refresh stays.
            if (match != null && match.IsSelectable) SelectedServer = match;
        }

        // Авто-подключение.
        if (_config.AutoConnectOnStart && SelectedServer != null && _vpn.BinariesPresent)
        {
            // Auto-connect needs the setting, a server selected after the refresh, and the engine
            // binaries. ConnectAsync still refuses if NeedsRenew is set.
            AppendLog("[i] Автоподключение при запуске…");
            await ConnectAsync();
        }
    }

    // ── НАВИГАЦИЯ ───────────────────────────────────────────────────
    private string _currentView = "Home";

    public string CurrentView
    {
        get => _currentView;
        // IsHome and IsSettings are raised only when the value really changes. Any string other
        // than "Home" or "Settings" makes both false.
        set { if (SetField(ref _currentView, value)) { OnPropertyChanged(nameof(IsHome)); OnPropertyChanged(nameof(IsSettings)); } }
    }

    public bool IsHome => _currentView == "Home";
    public bool IsSettings => _currentView == "Settings";

    private string _settingsTab = "Subscription";

    public string SettingsTab
    {
        get => _settingsTab;
        set
        {
            // The three tab flags are computed from _settingsTab and are raised together whenever
            // the tab actually changes.
            if (SetField(ref _settingsTab, value))
            {
                OnPropertyChanged(nameof(IsTabSubscription));
                OnPropertyChanged(nameof(IsTabRouting));
                OnPropertyChanged(nameof(IsTabGeneral));
            }
        }
    }

    public bool IsTabSubscription => _settingsTab == "Subscription";
    public bool IsTabRouting => _settingsTab == "Routing";
    public bool IsTabGeneral => _settingsTab == "General";

    public RelayCommand ShowTabSubscriptionCommand { get; private set; }
    public RelayCommand ShowTabRoutingCommand { get; private set; }
    public RelayCommand ShowTabGeneralCommand { get; private set; }

    public RelayCommand OpenRoutingCommand { get; private set; }
    public RelayCommand ToggleSettingsCommand { get; private set; }
    public RelayCommand EscapeCommand { get; private set; }

    // ── СЕРВЕРЫ: ПОИСК / ВЫБОР ──────────────────────────────────────
    public ICollectionView ServersView { get; }

    private string _serverSearch = "";

    public string ServerSearch
    {
        get => _serverSearch;
        // Refresh re-runs MatchesServerSearch over every item on each change of the search text.
        set { if (SetField(ref _serverSearch, value)) ServersView.Refresh(); }
    }

    /// <summary>
    /// An empty or whitespace-only query matches everything. Otherwise it is a case-insensitive
    /// substring test on name, protocol or transport. For example, "grpc" matches any server whose
    /// Transport contains "gRPC".
    /// </summary>
    private bool MatchesServerSearch(ServerItem it)
    {
        var q = _serverSearch.Trim();
        return q.Length == 0
               || it.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
               || it.Protocol.Contains(q, StringComparison.OrdinalIgnoreCase)
               || it.Transport.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private async Task PickServerAsync(object? param)
    {
        // Ignores anything that is not a ServerItem and any unselectable entry.
        if (param is not ServerItem item || !item.IsSelectable) return;

        // Clicking the current selection again does nothing, so it cannot trigger a reconnect.
        if (ReferenceEquals(item, SelectedServer)) return;
        SelectedServer = item;
        _config.SelectedServerId = item.Profile.Id;
        // Saved at once so the choice survives a restart even without connecting.
        _config.Save();

        // While connected or connecting, picking a server switches to it by calling ConnectAsync
        // again, unless another operation holds IsBusy. While disconnected, the choice is only
        // saved.
        if (IsConnected || IsConnecting)
        {
            if (!IsBusy)
                await ConnectAsync();
        }
    }

    // ── СОСТОЯНИЕ ───────────────────────────────────────────────────
    public string DeviceId { get; }

    private string _newSubscriptionUrl = "";

    public string NewSubscriptionUrl
    {
        get => _newSubscriptionUrl;
        set => SetField(ref _newSubscriptionUrl, value);
    }

    public ObservableCollection<ServerItem> Servers { get; } = new();

    private ServerItem? _selectedServer;

    public ServerItem? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // The previous item is kept so its IsSelected flag can be cleared after the field
            // changes, moving the item-level highlight from the old server to the new one.
            var old = _selectedServer;
            if (SetField(ref _selectedServer, value))
            {
                if (old is not null)
                    old.IsSelected = false;
                if (value is not null)
                    value.IsSelected = true;
                // Connect and Toggle depend on having a server, so their can-execute state is
                // re-queried. The three summary properties are derived from SelectedServer and
                // must be raised by hand.
                ConnectCommand.RaiseCanExecuteChanged();
                ToggleConnectionCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(SelectedServerName));
                OnPropertyChanged(nameof(SelectedServerFlag));
                OnPropertyChanged(nameof(HasSelectedServerFlag));
            }
        }
    }

    /// <summary>Чистое имя выбранного сервера для сводки на Home.</summary>
    public string SelectedServerName => SelectedServer?.Name ?? "Сервер не выбран";

    /// <summary>URI флага страны выбранного сервера для сводки на Home (или null, если страна неизвестна).</summary>
    public string? SelectedServerFlag => SelectedServer?.FlagUri;

    /// <summary>True, если выбранный сервер имеет флаг страны.</summary>
    public bool HasSelectedServerFlag => SelectedServer?.FlagUri is not null;

    /// <summary>
    /// Written by OnStateChanged from the controller state.
    /// </summary>
    private string _statusText = "Отключено";

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    private bool _isConnected;

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // The Connect, Disconnect and Toggle predicates and IsDisconnected all depend on this
            // flag, so each is refreshed when it changes.
            if (SetField(ref _isConnected, value))
            {
                DisconnectCommand.RaiseCanExecuteChanged();
                ConnectCommand.RaiseCanExecuteChanged();
                ToggleConnectionCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(IsDisconnected));
            }
        }
    }

    public bool IsDisconnected => !_isConnected;

    private bool _isBusy;

    /// <summary>
    /// Set by UpdateSubscriptionsAsync and ConnectAsync around their work, with a finally block, so
    /// it clears even when they throw. PickServerAsync, MaybeAutoUpdateAsync and
    /// HealthCheckTickAsync skip their work while it is set.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetField(ref _isBusy, value))
            {
                ConnectCommand.RaiseCanExecuteChanged();
                ToggleConnectionCommand.RaiseCanExecuteChanged();
                // ShowConnectHint reads IsBusy, so it is raised here as well as in OnStateChanged.
                OnPropertyChanged(nameof(ShowConnectHint));
            }
        }
    }

    // ── Подписка / дашборд ──────────────────────────────────────────
    private string _subscriptionTitle = "";

    public string SubscriptionTitle
    {
        get => _subscriptionTitle;
        set { if (SetField(ref _subscriptionTitle, value)) OnPropertyChanged(nameof(SubscriptionCardTitle)); }
    }

    /// <summary>
    /// With a blank title, only the generic heading is shown. Otherwise the heading is followed by
    /// a space and the title.
    /// </summary>
    public string SubscriptionCardTitle =>
        string.IsNullOrWhiteSpace(_subscriptionTitle) ? "Подписка" : "Подписка " + _subscriptionTitle;

    public bool HasSubscription => _config.Subscriptions.Count > 0;
    public bool HasServers => Servers.Count > 0;
    public bool ShowOnboarding => !HasSubscription && Servers.Count == 0;

    /// <summary>
    /// HasSubscription, HasServers, ShowOnboarding and ShowServerSearch are computed from
    /// _config.Subscriptions and Servers and do not notify by themselves, so call this after
    /// changing either. It also clears a search that would otherwise stay applied, and hide
    /// servers, while the search box is hidden.
    /// </summary>
    private void RaiseSetupState()
    {
        OnPropertyChanged(nameof(HasSubscription));
        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(ShowOnboarding));
        OnPropertyChanged(nameof(ShowServerSearch));
        if (!ShowServerSearch && ServerSearch.Length > 0) ServerSearch = "";
    }

    /// <summary>
    /// The search box appears only from 20 servers upward.
    /// </summary>
    public bool ShowServerSearch => Servers.Count >= 20;

    private string _quotaText = "";

    public string QuotaText
    {
        get => _quotaText;
        set => SetField(ref _quotaText, value);
    }

    private string _expiryText = "";

    public string ExpiryText
    {
        get => _expiryText;
        set => SetField(ref _expiryText, value);
    }

    private string _trafficUsedText = "";

    public string TrafficUsedText
    {
        get => _trafficUsedText;
        set => SetField(ref _trafficUsedText, value);
    }

    private string _trafficRemainingText = "";

    public string TrafficRemainingText
    {
        get => _trafficRemainingText;
        set => SetField(ref _trafficRemainingText, value);
    }

    private double _usageRatio;

    public double UsageRatio
    {
        get => _usageRatio;
        set => SetField(ref _usageRatio, value);
    }

    /// <summary>
    /// Starts true so the dashboard shows no quota bar before subscription info arrives.
    /// </summary>
    private bool _isUnlimited = true;

    public bool IsUnlimited
    {
        get => _isUnlimited;
        set => SetField(ref _isUnlimited, value);
    }

    private bool _hasSubscriptionInfo;

    public bool HasSubscriptionInfo
    {
        get => _hasSubscriptionInfo;
        set => SetField(ref _hasSubscriptionInfo, value);
    }

    /// <summary>
    /// Set by ApplySubscriptionInfo. ConnectAsync uses it to pick which reason to show when
    /// NeedsRenew blocks a connect.
    /// </summary>
    private bool _quotaExhausted;

    private bool _needsRenew;

    /// <summary>
    /// While true, ConnectAsync refuses to connect. ApplySubscriptionInfo sets or clears it.
    /// UpdateSubscriptionsAsync sets it when no servers came back and some source looked blocked.
    /// Removing the subscription clears it.
    /// </summary>
    public bool NeedsRenew
    {
        get => _needsRenew;
        set => SetField(ref _needsRenew, value);
    }
    /// <summary>
    /// Renewal link used until subscription info supplies a support or web page address.
    /// </summary>
    private string _subscriptionRenewUrl = "https://t.me/example_support_bot";

    public string SubscriptionRenewUrl
    {
        get => _subscriptionRenewUrl;
        set => SetField(ref _subscriptionRenewUrl, value);
    }

    private string _announce = "";

    public string Announce
    {
        get => _announce;
        set => SetField(ref _announce, value);
    }

    private string _uploadSpeed = "0 B/s";

    public string UploadSpeed
    {
        get => _uploadSpeed;
        set => SetField(ref _uploadSpeed, value);
    }

    private string _downloadSpeed = "0 B/s";

    public string DownloadSpeed
    {
        get => _downloadSpeed;
        set => SetField(ref _downloadSpeed, value);
    }

    /// <summary>
    /// Set on entering Connected. PollStatsAsync measures the uptime from it.
    /// </summary>
    private DateTimeOffset _connectedAt;

    private string _connectionUptime = "00:00:00";

    public string ConnectionUptime
    {
        get => _connectionUptime;
        set => SetField(ref _connectionUptime, value);
    }

    private string _vpnIpText = "";

    public string VpnIpText
    {
        get => _vpnIpText;
        set { if (SetField(ref _vpnIpText, value)) OnPropertyChanged(nameof(HasVpnIp)); }
    }

    /// <summary>
    /// Raised by the VpnIpText setter, since it depends only on that text.
    /// </summary>
    public bool HasVpnIp => !string.IsNullOrEmpty(_vpnIpText);

    private string _totalTraffic = "↑ 0 B  ↓ 0 B";

    public string TotalTraffic
    {
        get => _totalTraffic;
        set => SetField(ref _totalTraffic, value);
    }

    // ── ОБНОВЛЕНИЕ ──────────────────────────────────────────────────
    public string CurrentVersionText => $"Версия {AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";

    private string _updateStatusText = "";

    public string UpdateStatusText
    {
        get => _updateStatusText;
        set => SetField(ref _updateStatusText, value);
    }

    private bool _updateAvailable;

    public bool UpdateAvailable
    {
        get => _updateAvailable;
        set => SetField(ref _updateAvailable, value);
    }

    private bool _isCheckingUpdate;

    public bool IsCheckingUpdate
    {
        get => _isCheckingUpdate;
        set => SetField(ref _isCheckingUpdate, value);
    }

    /// <summary>
    /// Holds the result of the last check that found a newer release. It is cleared by a check that
    /// finds none.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    /// <summary>
    /// Raised by InstallUpdateAsync only after the installer has been started and the tunnel
    /// disconnected.
    /// </summary>
    public event Action? ExitRequested;

    /// <summary>Версия в виде Major.Minor.Build для сообщений.</summary>
    private static string Short(Version v) => $"{v.Major}.{v.Minor}.{v.Build}";

    /// <summary>
    /// A second call while one is running returns at once. silent suppresses the "checking" text,
    /// the "up to date" text and all error reporting, but a found update is always announced.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        if (IsCheckingUpdate) return;
        IsCheckingUpdate = true;
        if (!silent) UpdateStatusText = "Проверка обновлений…";
        try
        {
            // A new checker for each call, disposed when the method leaves this scope.
            using var checker = new UpdateChecker(manifestUrl:
                "https://updates.example/windows/latest.json", releaseApiUrl: "https://api.github.com/repos/example-owner/example-app-updates/releases/tags/ci-latest");
            var info = await checker.CheckAsync(AppVersion);
            // Null means no newer version. Any earlier pending update is discarded, and the
            // install button is hidden.
            if (info is null)
            {
                _pendingUpdate = null;
                UpdateAvailable = false;
                if (!silent) UpdateStatusText = "У вас последняя версия (" + Short(AppVersion) + ").";
            }
            else
            {
                _pendingUpdate = info;
                UpdateAvailable = true;
                UpdateStatusText = "Доступна версия " + Short(info.Version) + ".";
            }
        }
        catch (Exception ex)
        {
            // In silent mode a failed check leaves no trace in the UI or the log.
            if (!silent)
            {
                UpdateStatusText = "Не удалось проверить обновления.";
                AppendLog("[!] Проверка обновлений не удалась: " + ex.Message);
            }
        }
        finally { IsCheckingUpdate = false; }
    }

    /// <summary>
    /// Works from a local copy of _pendingUpdate, so a check that clears the field during the
    /// download does not affect this install.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        var pending = _pendingUpdate;
        if (pending is null) return;
        try
        {
            UpdateStatusText = "Загрузка обновления…";
            using var checker = new UpdateChecker(manifestUrl:
                "https://updates.example/windows/latest.json", releaseApiUrl: "https://api.github.com/repos/example-owner/example-app-updates/releases/tags/ci-latest");
            // Progress<double> posts its callback to the context captured when it is created, here
            // the UI thread. For example, 0.42 is shown as 42 percent.
            var progress = new Progress<double>(p => UpdateStatusText = $"Загрузка обновления… {p:P0}");
            var installerPath = await checker.DownloadInstallerAsync(pending, progress);
            UpdateStatusText = "Установка обновления…";
            // Тихая установка поверх текущей версии.
            Process.Start(new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            });
            // The installer is already running at this point. Exit is requested only after the
            // tunnel has been torn down.
            await _vpn.DisconnectAsync();
            ExitRequested?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure in downloading or launching lands here. The app keeps running and the
            // pending update stays available for another try.
            UpdateStatusText = "Не удалось установить обновление.";
            AppendLog("[!] Установка обновления не удалась: " + ex.Message);
            ShowBanner("Не удалось загрузить обновление. Скачайте установщик вручную со страницы релиза.", "error");
        }
    }

    // ── НАСТРОЙКИ ───────────────────────────────────────────────────
    public event Action? StateChangedForTray;

    /// <summary>
    /// Read-only mirrors of the config for startup code. The Setting properties below are the
    /// editable versions.
    /// </summary>
    public bool StartMinimized => _config.StartMinimized;
    public bool CloseToTray => _config.CloseToTray;

    public bool AutoConnectOnStart
    {
        get => _config.AutoConnectOnStart;
        set
        {
            // These settings write through to _config and save only when the value really differs,
            // so a binding that echoes the same value causes no disk write.
            if (_config.AutoConnectOnStart != value)
            {
                _config.AutoConnectOnStart = value;
                _config.Save();
                OnPropertyChanged();
            }
        }
    }

    public bool SettingStartMinimized
    {
        get => _config.StartMinimized;
        set
        {
            if (_config.StartMinimized != value)
            {
                _config.StartMinimized = value;
                _config.Save();
                OnPropertyChanged();
            }
        }
    }

    public bool SettingCloseToTray
    {
        get => _config.CloseToTray;
        set
        {
            if (_config.CloseToTray != value)
            {
                _config.CloseToTray = value;
                _config.Save();
                OnPropertyChanged();
            }
        }
    }

    public bool SettingAutoUpdate
    {
        get => _config.AutoUpdateSubscriptions;
        set
        {
            if (_config.AutoUpdateSubscriptions != value)
            {
                _config.AutoUpdateSubscriptions = value;
                _config.Save();
                OnPropertyChanged();
            }
        }
    }

    public bool SettingKillSwitch
    {
        get => _config.KillSwitch;
        set
        {
            // ConnectAsync copies KillSwitch to the controller just before connecting, so a change
            // reaches only the next connection. That is why the banner appears while connected.
            if (_config.KillSwitch == value) return;
            _config.KillSwitch = value;
            _config.Save();
            OnPropertyChanged();
            if (IsConnected) ShowBanner(
                value ? "Kill Switch включится при следующем подключении."
                      : "Kill Switch выключится при следующем подключении.", "info");
        }
    }

    public int SplitModeIndex
    {
        get => (int)_config.SplitTunnel.Mode;
        set
        {
            // The selector index is cast straight to SplitTunnelMode, so the order of the options
            // must match the enum's numeric values.
            var m = (SplitTunnelMode)value;
            if (_config.SplitTunnel.Mode != m)
            {
                _config.SplitTunnel.Mode = m;
                _config.Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SplitModeHint));
                // The mode change alters the title, hint and on/off state, and warns to reconnect
                // if a tunnel is up.
                RaiseSplitSummary();
                NotifyRoutingChanged();
            }
        }
    }

    /// <summary>Маршрутизация читается ядром при подключении — после смены настроек нужен переподключ.</summary>
    private void NotifyRoutingChanged()
    {
        // When disconnected there is nothing to warn about, because the next connect reads the
        // current config.
        if (IsConnected)
            ShowBanner("Настройки маршрутизации изменены — переподключитесь, чтобы применить.", "warn");
    }

    public bool SplitEnabled
    {
        get => _config.SplitTunnel.Mode != SplitTunnelMode.All;
        set
        {
            // Toggling is done through SplitModeIndex, so saving, notifications and the reconnect
            // banner all come from that setter.
            if (value == SplitEnabled) return;
            if (value)
            {
                // Turning split tunnelling back on restores the mode that was active when it was
                // last turned off.
                SplitModeIndex = (int)_config.SplitTunnel.LastActiveMode;
            }
            else
            {
                // Assigned before the mode switch, so the Save inside SplitModeIndex also persists
                // the remembered mode.
                _config.SplitTunnel.LastActiveMode = _config.SplitTunnel.Mode;
                SplitModeIndex = (int)SplitTunnelMode.All;
            }
        }
    }

    public string SplitModeTitle =>
        _config.SplitTunnel.Mode switch
        {
            SplitTunnelMode.BypassListed => "Все, кроме выбранных",
            SplitTunnelMode.OnlyListed => "Только выбранные приложения",
            _ => "Весь трафик через VPN",
        };

    public string SplitAppsSummary
    {
        get
        {
            // Builds a short display list. Each preset with at least one of its processes in the
            // list appears once by name, in preset order. Leftover entries follow in list order
            // without ".exe". For example, chrome.exe, msedge.exe and foo.exe give the browsers
            // preset's name, then "foo".
            var apps = _config.SplitTunnel.Apps;
            if (apps.Count == 0) return "Приложения не выбраны";

            var remaining = new List<string>(apps);
            var known = new List<string>();

            foreach (var preset in AppPresets)
            {
                // RemoveAll returns how many entries matched the preset's processes, compared
                // case-insensitively. Matched entries are removed so they are not listed again
                // below.
                var removed = remaining.RemoveAll(a => preset.Processes.Any(
                    p => string.Equals(p, a, StringComparison.OrdinalIgnoreCase)));
                if (removed > 0)
                    known.Add(preset.Name);
            }

            foreach (var exe in remaining)
                known.Add(exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? exe[..^4] : exe);

            return string.Join(", ", known);
        }
    }

    private void RaiseSplitSummary()
    {
        OnPropertyChanged(nameof(SplitEnabled));
        OnPropertyChanged(nameof(SplitModeTitle));
        OnPropertyChanged(nameof(SplitAppsSummary));
    }

    public string SplitModeHint =>
        _config.SplitTunnel.Mode switch
        {
            SplitTunnelMode.All => "Весь трафик идёт через VPN.",
            SplitTunnelMode.BypassListed => "Весь трафик через VPN, КРОМЕ приложений из списка (они идут напрямую).",
            SplitTunnelMode.OnlyListed => "Весь трафик напрямую, через VPN идут ТОЛЬКО приложения из списка.",
            _ => "",
        };

    // ── ПОДПИСКИ ────────────────────────────────────────────────────
    public RelayCommand RemoveSubscriptionCommand { get; private set; }
    public RelayCommand CancelRemoveSubscriptionCommand { get; private set; }

    public RelayCommand AddAppByFileCommand { get; private set; }
    public RelayCommand RemoveAppCommand { get; private set; }
    public RelayCommand RemoveAppByNameCommand { get; private set; }
    public RelayCommand ClearAppsCommand { get; private set; }
    public RelayCommand OpenProcessPickerCommand { get; private set; }
    public RelayCommand CloseProcessPickerCommand { get; private set; }
    public RelayCommand AddProcessCommand { get; private set; }

    public ObservableCollection<string> SplitApps { get; } = new();
    /// <summary>
    /// A fixed catalogue. AddPreset adds every process of a preset, and SplitAppsSummary uses the
    /// same list to show grouped names.
    /// </summary>
    public IReadOnlyList<AppPreset> AppPresets { get; } = new[]
    {
        new AppPreset { IconKey = "IconSparkles",      Name = "Claude",      Processes = new[] { "Claude.exe" } },
        new AppPreset { IconKey = "IconSend",          Name = "Telegram",    Processes = new[] { "Telegram.exe" } },
        new AppPreset { IconKey = "IconMessageCircle", Name = "Discord",     Processes = new[] { "Discord.exe" } },
        new AppPreset { IconKey = "IconGlobe",         Name = "Браузеры",    Processes = new[] { "chrome.exe", "msedge.exe", "firefox.exe",
                                                                           "opera.exe", "browser.exe", "brave.exe" } },
        new AppPreset { IconKey = "IconGamepad",       Name = "Steam",       Processes = new[] { "steam.exe", "steamwebhelper.exe" } },
        new AppPreset { IconKey = "IconGamepad",       Name = "Epic Games",  Processes = new[] { "EpicGamesLauncher.exe" } },
        new AppPreset { IconKey = "IconMusic",         Name = "Spotify",     Processes = new[] { "Spotify.exe" } },
        new AppPreset { IconKey = "IconMessageCircle", Name = "WhatsApp",    Processes = new[] { "WhatsApp.exe" } },
        new AppPreset { IconKey = "IconLock",          Name = "Signal",      Processes = new[] { "Signal.exe" } }
    };
    /// <summary>
    /// The filtered list shown in the picker. _allRunningProcesses holds the full snapshot taken
    /// when the picker opens.
    /// </summary>
    public ObservableCollection<string> RunningProcesses { get; } = new();
    private readonly List<string> _allRunningProcesses = new();

    private string _selectedApp = "";

    public string SelectedApp
    {
        get => _selectedApp;
        set => SetField(ref _selectedApp, value);
    }

    private string _processFilter = "";

    public string ProcessFilter
    {
        get => _processFilter;
        set
        {
            if (SetField(ref _processFilter, value))
                ApplyProcessFilter();
        }
    }

    private bool _isProcessPickerOpen;

    public bool IsProcessPickerOpen
    {
        get => _isProcessPickerOpen;
        set
        {
            // Only the change from closed to open takes a new process snapshot. Closing keeps the
            // old one.
            if (SetField(ref _isProcessPickerOpen, value)
                && value)
                RefreshRunningProcesses();
        }
    }

    private void RefreshRunningProcesses()
    {
        // The filter is reset first, so each picker session starts unfiltered. The final
        // ApplyProcessFilter rebuilds the visible list from the new snapshot.
        ProcessFilter = "";
        _allRunningProcesses.Clear();
        try
        {
            // Each Process is disposed right after its name is read. A process whose name cannot
            // be read gives null and is dropped. Names get ".exe" if missing, are de-duplicated
            // and are sorted case-insensitively. For example, several svchost processes yield a
            // single "svchost.exe".
            var entries = Process.GetProcesses()
                .Select(p => { try { return p.ProcessName; } catch { return null; } finally { p.Dispose(); } })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            _allRunningProcesses.AddRange(entries);
        }
        catch (Exception ex)
        {
            // On failure the snapshot stays empty and the picker shows no processes.
            AppendLog("[!] Не удалось получить список процессов: " + ex.Message);
        }

        ApplyProcessFilter();
    }

    private void ApplyProcessFilter()
    {
        // Rebuilds the visible list from the full snapshot each time, using a case-insensitive
        // substring test. An empty filter shows everything.
        var q = _processFilter.Trim();
        RunningProcesses.Clear();
        foreach (var name in _allRunningProcesses)
        {
            if (q.Length == 0 || name.Contains(q, StringComparison.OrdinalIgnoreCase))
                RunningProcesses.Add(name);
        }
    }

    private void AddProcess(object? param)
    {
        if (param is string name && !string.IsNullOrWhiteSpace(name))
            AddAppNormalized(SplitTunnelConfig.NormalizeProcessName(name));
        // The picker closes even when the parameter was not a usable name.
        IsProcessPickerOpen = false;
    }

    private void AddAppNormalized(string norm)
    {
        // Duplicates are detected case-insensitively against the config, so adding the same app
        // twice is a no-op.
        if (_config.SplitTunnel.Apps.Any(a => a.Equals(norm, StringComparison.OrdinalIgnoreCase)))
            return;

        _config.SplitTunnel.Apps.Add(norm);
        _config.Save();

        // Invoke lets AddAppFromPath be called from code-behind while the bound collection is
        // still changed on the UI thread.
        _ui.Invoke(() => SplitApps.Add(norm));
        RaiseSplitSummary();
        // The routing banner appears only when a split mode is active. In All mode the list does
        // not change how traffic is routed.
        if (_config.SplitTunnel.Mode != SplitTunnelMode.All)
            NotifyRoutingChanged();
    }

    private void RemoveApp()
    {
        // An empty SelectedApp still matches this pattern, but RemoveAppNormalized finds no match
        // for it and returns without saving.
        if (SelectedApp is { } sel)
            RemoveAppNormalized(sel);
    }

    private void RemoveAppByName(object? param)
    {
        if (param is string name)
            RemoveAppNormalized(name);
    }

    private void ClearApps()
    {
        // Nothing to clear means no save and no notifications.
        if (_config.SplitTunnel.Apps.Count == 0) return;
        _config.SplitTunnel.Apps.Clear();
        _config.Save();
        SplitApps.Clear();
        RaiseSplitSummary();
        if (_config.SplitTunnel.Mode != SplitTunnelMode.All)
            NotifyRoutingChanged();
    }

    private void RemoveAppNormalized(string app)
    {
        // Returns early when no entry matched case-insensitively, so nothing is saved or raised
        // for an unknown name.
        if (_config.SplitTunnel.Apps.RemoveAll(a => a.Equals(app, StringComparison.OrdinalIgnoreCase)) == 0) return;
        _config.Save();
        SplitApps.Remove(app);
        RaiseSplitSummary();
        if (_config.SplitTunnel.Mode != SplitTunnelMode.All)
            NotifyRoutingChanged();
    }

    /// <summary>Запрос на открытие диалога выбора .exe (в code-behind — нужен Microsoft.Win32.OpenFileDialog).</summary>
    public event Action? PickAppFileRequested;

    private void PickAppFile() => PickAppFileRequested?.Invoke();

    /// <summary>Вызывается code-behind после выбора файла в OpenFileDialog.</summary>
    public void AddAppFromPath(string path)
    {
        // Uses the same path as the picker and presets: normalise the name, then add it.
        AddAppNormalized(SplitTunnelConfig.NormalizeProcessName(path));
    }

    private void AddPreset(object? param)
    {
        if (param is not AppPreset preset) return;
        // Captured before adding. When split tunnelling was off, adding a preset also switches to
        // OnlyListed, so only those apps go through the VPN. A mode that was already chosen is
        // kept.
        var first = _config.SplitTunnel.Mode == SplitTunnelMode.All;
        foreach (var p in preset.Processes)
            AddAppNormalized(SplitTunnelConfig.NormalizeProcessName(p));
        if (first) SplitModeIndex = (int)SplitTunnelMode.OnlyListed;
    }

    private async Task AddSubscriptionAsync()
    {
        // Only absolute http or https URLs whose host passes IsAllowedSubscriptionHost are
        // accepted. A rejected link is logged and left in the input box.
        var url = NewSubscriptionUrl.Trim();
        if (url.Length == 0) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            AppendLog("[!] Это не похоже на ссылку подписки (нужен https://...).");
            return;
        }
        if (!IsAllowedSubscriptionHost(uri.Host))
        {
            AppendLog($"[!] Ссылки принимаются только с доменов {AllowedSubscriptionDomain}. " +
                      $"Хост «{uri.Host}» отклонён.");
            ShowBanner($"Подписки принимаются только с доменов {AllowedSubscriptionDomain}.", "error");
            return;
        }

        // An exact string match prevents a duplicate entry, but the refresh below still runs for
        // all subscriptions.
        if (!_config.Subscriptions.Any(s => s.Url == url))
            _config.Subscriptions.Add(new AppConfig.SubscriptionEntry { Url = url });
        _config.Save();
        NewSubscriptionUrl = "";
        await UpdateSubscriptionsAsync();
    }

    private async Task UpdateSubscriptionsAsync()
    {
        // Calling this with no subscriptions only logs a hint and does not touch IsBusy or the
        // server list.
        if (_config.Subscriptions.Count == 0)
        {
            AppendLog("[i] Добавь ссылку подписки.");
            return;
        }

        IsBusy = true;
        try
        {
            // Fetches every subscription in turn and merges their servers. A failing or blocked
            // source is logged and skipped, and the others still contribute.
            using var client = new SubscriptionClient();
            var all = new List<ServerProfile>();
            SubscriptionInfo? primaryInfo = null;
            var anyBlocked = false;

            foreach (var entry in _config.Subscriptions)
            {
                try
                {
                    AppendLog("[i] Обновляю подписку: " + Redact.Url(entry.Url));

                    SubscriptionResult result;
                    // A stored User-Agent is used as is. Otherwise the client tries its fallback
                    // list, and the one that worked is stored in the entry and saved with the
                    // config at the end.
                    if (!string.IsNullOrEmpty(entry.UserAgent))
                    {
                        client.UserAgent = entry.UserAgent;
                        result = await client.FetchAsync(entry.Url);
                    }
                    else
                    {
                        result = await client.FetchWithUserAgentFallbackAsync(entry.Url);
                        if (result.UsedUserAgent is { } discovered)
                        {
                            entry.UserAgent = discovered;
                            AppendLog($"[i] Рабочий User-Agent: {discovered}");
                        }
                    }

                    // A blocked source contributes neither servers nor info and is remembered for
                    // the renewal decision below.
                    if (result.LooksBlocked)
                    {
                        anyBlocked = true;
                        AppendLog("[!] Панель не отдала конфиги ни на один User-Agent (сервер вернул заглушку вида «Приложение не поддерживается»). Проверь, активна ли подписка, или укажи UA вручную.");
                        continue;
                    }

                    all.AddRange(result.Servers);
                    // The dashboard shows info from the first source that was not blocked and did
                    // not throw.
                    primaryInfo ??= result.Info;

                    entry.Title = result.Info.Title;
                    // Title and LastUpdated are persisted by the Save at the end of the refresh.
                    entry.LastUpdated = DateTimeOffset.Now;
                    AppendLog($"[i] Получено серверов: {result.Servers.Count}");
                }
                catch (Exception ex)
                {
                    AppendLog("[!] Ошибка подписки " + Redact.Url(entry.Url) + ": " + ex.Message);
                }
            }

            _ui.Invoke(() =>
            {
                // The selection survives the refresh by profile Id. It tries the current
                // selection, then the saved Id, then the first selectable server, and becomes null
                // if none is selectable. For example, if the previous server vanished, the first
                // selectable one in the merged list is selected.
                var previousId = SelectedServer?.Profile.Id ?? _config.SelectedServerId;
                Servers.Clear();
                foreach (var p in all) Servers.Add(new ServerItem(p));
                var keep = Servers.FirstOrDefault(s => s.Profile.Id == previousId && s.IsSelectable)
                           ?? Servers.FirstOrDefault(s => s.IsSelectable);
                SelectedServer = keep;
                RaiseSetupState();
            });

            // Without info from any source, the dashboard keeps its previous values.
            if (primaryInfo is not null)
                ApplySubscriptionInfo(primaryInfo);

            // Renewal is forced only when no servers came back at all and some source was blocked.
            // Plain network errors leave NeedsRenew unchanged.
            if (all.Count == 0 && anyBlocked)
            {
                NeedsRenew = true;
                ShowBanner("Подписка неактивна или истекла — продлите доступ.", "error");
            }

            // Stamped even when every source failed, so the next automatic refresh waits another
            // 12 hours.
            _lastAutoUpdate = DateTimeOffset.UtcNow;
            _config.Save();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Авто-обновление подписок (если включено): не чаще раза в N часов.</summary>
    private async Task MaybeAutoUpdateAsync()
    {
        // The 30-minute timer only polls. A refresh happens only when auto-update is enabled,
        // nothing is busy, a subscription exists, and 12 hours have passed. For example, after a
        // refresh at 08:00 UTC, ticks before 20:00 return and the first tick at or after 20:00
        // refreshes.
        if (!_config.AutoUpdateSubscriptions || IsBusy) return;
        if (_config.Subscriptions.Count == 0) return;
        var every = 12; // часов
        if (DateTimeOffset.UtcNow < _lastAutoUpdate.AddHours(every)) return;
        AppendLog("[i] Авто-обновление подписок…");
        await UpdateSubscriptionsAsync();
    }

    private bool _isConfirmingRemoveSubscription;

    public bool IsConfirmingRemoveSubscription
    {
        get => _isConfirmingRemoveSubscription;
        set => SetField(ref _isConfirmingRemoveSubscription, value);
    }

    private async Task RemoveSubscriptionAsync()
    {
        // Two steps: the first call only arms the confirmation, the second removes.
        // CancelRemoveSubscriptionCommand disarms it.
        if (!IsConfirmingRemoveSubscription)
        {
            IsConfirmingRemoveSubscription = true;
            return;
        }

        IsConfirmingRemoveSubscription = false;

        // Disconnects before the servers disappear, so no tunnel is left pointing at a removed
        // server.
        if (IsConnected)
            await DisconnectAsync();

        // Every subscription is dropped, not just one, together with the saved server choice.
        _config.Subscriptions.Clear();
        _config.SelectedServerId = null;
        _config.Save();

        Servers.Clear();
        SelectedServer = null;

        SubscriptionTitle = "";
        Announce = "";
        QuotaText = "";
        ExpiryText = "";
        HasSubscriptionInfo = false;
        NeedsRenew = false;
        _quotaExhausted = false;
        IsUnlimited = false;
        TrafficUsedText = "";
        TrafficRemainingText = "";
        UsageRatio = 0;
        // The onboarding and search flags depend on the now-empty lists.
        RaiseSetupState();

        AppendLog("[i] Подписка удалена.");
        ShowBanner("Подписка удалена.", "info");
    }

    /// <summary>Заполняет дашборд и вычисляет <see cref="NeedsRenew"/>.</summary>
    private void ApplySubscriptionInfo(SubscriptionInfo info)
    {
        SubscriptionTitle = info.Title ?? "Подписка";
        Announce = info.Announce ?? "";

        // A Total of zero or less counts as unlimited: the quota text shows usage only, UsageRatio
        // is 0, and the remaining text says unlimited. For example, 3 GiB used of 10 GiB gives a
        // ratio of 0.3, and usage above Total clamps to 1.
        QuotaText = info.Total <= 0
            ? $"Использовано {Humanize.Bytes(info.Used)} (безлимит)"
            : $"{Humanize.Bytes(info.Used)} / {Humanize.Bytes(info.Total)} " +
              $"(осталось {Humanize.Bytes(info.Remaining)})";

        IsUnlimited = info.Total <= 0;
        TrafficUsedText = Humanize.Bytes(info.Used);
        TrafficRemainingText = IsUnlimited ? "Безлимит" : Humanize.Bytes(info.Remaining);
        UsageRatio = IsUnlimited || info.Total <= 0
            ? 0
            : Math.Clamp((double)info.Used / info.Total, 0, 1);
        HasSubscriptionInfo = true;

        // Only a finite quota can be exhausted. Total 10 GiB with Remaining 0 is exhausted, while
        // Total 0 never is.
        _quotaExhausted = info.Total > 0 && info.Remaining <= 0;

        // This can also clear a NeedsRenew left by an earlier refresh where every source was
        // blocked.
        NeedsRenew = info.IsExpired || _quotaExhausted;

        // Куда вести при «Исчерпана»/«Истекла»: страница поддержки из подписки, иначе страница
        // управления подпиской, иначе бот поддержки.
        SubscriptionRenewUrl = !string.IsNullOrWhiteSpace(info.SupportUrl) ? info.SupportUrl!
                             : !string.IsNullOrWhiteSpace(info.WebPageUrl) ? info.WebPageUrl!
                             : "https://t.me/example_support_bot";

        // The expiry is shown as a local dd.MM.yyyy date, worded by IsExpired. A missing expiry is
        // shown as perpetual.
        ExpiryText = info.Expiry is { } e
            ? (info.IsExpired ? $"Истекла {e.LocalDateTime:dd.MM.yyyy}" : $"Действует до {e.LocalDateTime:dd.MM.yyyy}")
            : "Бессрочно";
    }

    // ── ПОДКЛЮЧЕНИЕ ─────────────────────────────────────────────────
    private async Task ToggleConnectionAsync()
    {
        // A user-initiated connect resets both health counters, so automatic reconnects start from
        // zero. The health check calls ConnectAsync directly and keeps its counts.
        if (IsConnected) await DisconnectAsync();
        else
        {
            _autoReconnects = 0;
            _healthFails = 0;
            await ConnectAsync();
        }
    }

    private async Task ConnectAsync()
    {
        // Refuses without a selected server, without engine binaries, or while NeedsRenew is set,
        // and in the last case explains the reason. PickServerAsync and the health check also call
        // it while a tunnel is up, to switch servers or restore the connection.
        if (SelectedServer is null) return;
        if (!_vpn.BinariesPresent)
        {
            AppendLog("[!] Нет движков (xray.exe / sing-box.exe). Подключение невозможно.");
            return;
        }

        if (NeedsRenew)
        {
            var why = _quotaExhausted ? "Трафик по подписке исчерпан" : "Подписка истекла или неактивна";
            AppendLog($"[!] {why}. Подключение отменено — продлите доступ.");
            ShowBanner($"{why}. Продлите доступ, чтобы подключиться.", "error");
            return;
        }

        IsBusy = true;
        try
        {
            // The server is remembered before connecting, so the next start restores it even if
            // this attempt fails.
            _config.SelectedServerId = SelectedServer.Profile.Id;
            _config.Save();
            // Split-tunnel and Kill Switch settings are copied to the controller right before each
            // connect, which is why routing changes need a reconnect.
            _vpn.SplitTunnel = _config.SplitTunnel;
            _vpn.KillSwitch = _config.KillSwitch;
            await _vpn.ConnectAsync(SelectedServer.Profile);
        }
        catch (Exception ex)
        {
            // The raw message goes to the log, and the banner gets the friendlier text from
            // FriendlyError.
            AppendLog("[!] Не удалось подключиться: " + ex.Message);
            ShowBanner(FriendlyError(ex.Message), "error");
        }
        finally { IsBusy = false; }
    }

    /// <summary>Превращает HRESULT/«сырое» исключение в понятную пользователю подсказку.</summary>
    private static string FriendlyError(string raw)
    {
        // The checks run in order and the first match wins, using lowercase substrings of the raw
        // message in Russian and English. For example, a message containing both "socks" and "not
        // found" hits the components-missing branch before the server-not-responding one.
        var t = raw.ToLowerInvariant();
        if (t.Contains("не пропускает") || t.Contains("истекл") || t.Contains("подписк")) return
            "Сервер не пропускает трафик — подписка могла истечь/исчерпаться или сервер недоступен. Продлите доступ или выберите другой сервер.";
        if (t.Contains("admin") || t.Contains("права администратора") || t.Contains("access is denied")) return
            "Нет прав администратора — запустите приложение от имени администратора (нужно для VPN-туннеля).";
        if (t.Contains("wintun")) return
            "Не найден драйвер wintun. Переустановите приложение через установщик.";
        if (t.Contains("движк") || t.Contains("not found")) return
            "Не найдены компоненты VPN. Переустановите приложение через установщик.";
        if (t.Contains("socks") || t.Contains("xray")) return
            "Сервер не отвечает или подписка неактивна. Попробуйте другой сервер или обновите подписку.";
        // The "tun" and "interface" test comes after the more specific substrings, so messages
        // already caught above never reach it.
        if (t.Contains("tun") || t.Contains("interface")) return
            "Не удалось поднять VPN-туннель. Закройте другие VPN-приложения и попробуйте снова.";
        return "Не удалось подключиться. Откройте «Скопировать журнал ошибки» и проверьте подписку/сервер.";
    }

    /// <summary>
    /// State updates arrive through StateChanged and OnStateChanged, not from this call.
    /// </summary>
    private async Task DisconnectAsync() { await _vpn.DisconnectAsync(); }

    // ── СОСТОЯНИЕ ПОДКЛЮЧЕНИЯ ───────────────────────────────────────
    private bool _isError;
    public bool IsError
    {
        get => _isError;
        set => SetField(ref _isError, value);
    }

    private bool _isBlocked;
    /// <summary>
    /// Set only by OnStateChanged, true while the controller reports Blocked, which the status text
    /// shows as Kill Switch.
    /// </summary>
    public bool IsBlocked
    {
        get => _isBlocked;
        set => SetField(ref _isBlocked, value);
    }

    /// <summary>
    /// Raised by OnStateChanged and the IsBusy setter, since those change all of its inputs.
    /// </summary>
    public bool ShowConnectHint => !IsConnected && !IsConnecting && !IsBlocked && !IsError && !IsBusy;

    public RelayCommand ReleaseKillSwitchCommand { get; private set; }

    /// <summary>Имя сервера для статус-строки: название страны, если она распознана, иначе метка сервера.</summary>
    private static string CleanServerName(ServerProfile? p)
    {
        if (p is null) return "";
        var country = CountryDetector.Detect(p.DisplayLabel).DisplayName;
        if (!string.IsNullOrWhiteSpace(country)) return country;
        return p.DisplayLabel;
    }

    private bool _isConnecting;

    /// <summary>
    /// Set only by OnStateChanged, for both the Connecting and Verifying states. PickServerAsync
    /// reads it to decide whether a new pick should reconnect.
    /// </summary>
    public bool IsConnecting
    {
        get => _isConnecting;
        set => SetField(ref _isConnecting, value);
    }

    private void OnStateChanged()
    {
        // Every flag is derived from the controller's current State, so several events in a row
        // converge on the latest state.
        IsConnected = _vpn.State == VpnState.Connected;
        IsError = _vpn.State == VpnState.Error;
        IsBlocked = _vpn.State == VpnState.Blocked;
        IsConnecting = _vpn.State is VpnState.Connecting or VpnState.Verifying;
        OnPropertyChanged(nameof(ShowConnectHint));
        StatusText = _vpn.State switch
        {
            VpnState.Disconnected => "Отключено",
            VpnState.Connecting => "Подключение…",
            VpnState.Verifying => "Проверка туннеля…",
            VpnState.Connected => "Подключено · " + CleanServerName(_vpn.Current),
            VpnState.Error => "Ошибка",
            VpnState.Blocked => "Kill Switch",
            _ => ""
        };

        if (_vpn.State == VpnState.Blocked)
            ShowBanner("VPN оборвался. Kill Switch держит блокировку: нажмите на диск, чтобы переподключиться, или снимите блокировку.", "warn");

        if (_vpn.State == VpnState.Connected)
        {
            // A zeroed baseline means the first poll after connecting divides the full counter
            // values by the time since this moment.
            _lastSnapshot = default;
            _lastSnapshotAt = DateTimeOffset.UtcNow;
            _connectedAt = DateTimeOffset.UtcNow;
            ConnectionUptime = "00:00:00";
            // Shows the exit IP the controller reported. The health check later replaces it with
            // each successful probe's result.
            VpnIpText = _vpn.EgressIp ?? "";
            _statsTimer.Start();
            _healthFails = 0;
            _healthTimer.Start();
        }
        else
        {
            // Any state other than Connected stops both timers and blanks the speeds and the IP,
            // including Connecting during a server switch.
            _statsTimer.Stop();
            _healthTimer.Stop();
            DownloadSpeed = UploadSpeed = "0 B/s";
            VpnIpText = "";
        }
        // Raised on every state change, after all flags and texts are updated.
        StateChangedForTray?.Invoke();
    }

    private async Task HealthCheckTickAsync()
    {
        // Skipped while not connected, or while busy with a refresh or connect.
        if (_vpn.State != VpnState.Connected || IsBusy) return;

        string? ip = null;
        try
        {
            // Probes through the controller's HTTP port with a six-second limit. A non-null IP
            // counts as success, and an exception counts as a miss.
            using var probe = new ConnectivityVerifier(_vpn.HttpPort);
            ip = await probe.WaitProxyReachableAsync(TimeSpan.FromSeconds(6));
        }
        catch
        {
            // Сбой проверки считаем как «сервер не отвечает».
        }
        // The state is re-read after the await, so a disconnect during the probe is not counted as
        // a failure.
        if (_vpn.State != VpnState.Connected) return;

        if (ip != null)
        {
            // Success clears both counters and refreshes the displayed IP.
            _healthFails = 0;
            _autoReconnects = 0;
            VpnIpText = ip;
            return;
        }

        // Один промах не считаем обрывом — переподключаемся только после двух подряд.
        _healthFails++;
        AppendLog($"[health] сервер не отвечает ({_healthFails}/2)…");
        if (_healthFails < 2) return;

        // Reset so each further reconnect also needs two fresh misses, about 40 seconds at the
        // 20-second interval.
        _healthFails = 0;

        // For example, misses on two ticks lead to reconnect 1 of 3. After the third reconnect,
        // the next two misses disconnect instead of retrying.
        if (_autoReconnects >= 3)
        {
            AppendLog("[!] Не удаётся восстановить связь после нескольких попыток.");
            ShowBanner("Связь с сервером потеряна. Проверьте интернет/подписку или смените сервер.", "error");
            await DisconnectAsync();
            return;
        }

        _autoReconnects++;
        AppendLog($"[health] связь потеряна — переподключаюсь ({_autoReconnects}/3)…");
        ShowBanner("Связь потеряна — переподключаюсь…", "warn");
        // ConnectAsync sets IsBusy, so health ticks during the reconnect return early.
        await ConnectAsync();
    }

    /// <summary>
    /// Goes through the same path as the toggle button, including the reset of the health counters.
    /// </summary>
    public Task TrayToggleAsync() => ToggleConnectionAsync();

    private async Task PollStatsAsync()
    {
        if (_vpn.State == VpnState.Connected)
        {
            var span = DateTimeOffset.UtcNow - _connectedAt;
            // For example, 1 day, 2 hours, 3 minutes and 4 seconds shows the day count and the day
            // suffix, then 02:03:04. Under a day only hh:mm:ss is shown.
            ConnectionUptime = span.Days > 0
                ? $"{span.Days}д {span:hh\\:mm\\:ss}"
                : span.ToString(@"hh\:mm\:ss");
        }
        try
        {
            var snap = await _stats.QueryAsync();
            var now = DateTimeOffset.UtcNow;
            var elapsed = (now - _lastSnapshotAt).TotalSeconds;
            if (elapsed > 0)
            {
                // Speeds are recomputed only once some traffic has been counted, so while both
                // readings are zero the displayed speeds stay unchanged. A counter that went down
                // gives 0 rather than a negative speed. For example, 1,048,576 more downlink bytes
                // over 2 seconds gives 524,288 bytes per second.
                if (_lastSnapshot.UplinkBytes > 0 || _lastSnapshot.DownlinkBytes > 0
                    || snap.UplinkBytes > 0 || snap.DownlinkBytes > 0)
                {
                    var up = Math.Max(0, snap.UplinkBytes - _lastSnapshot.UplinkBytes) / elapsed;
                    var down = Math.Max(0, snap.DownlinkBytes - _lastSnapshot.DownlinkBytes) / elapsed;
                    UploadSpeed = Humanize.Speed(up);
                    DownloadSpeed = Humanize.Speed(down);
                }
            }
            TotalTraffic = $"↑ {Humanize.Bytes(snap.UplinkBytes)}  ↓ {Humanize.Bytes(snap.DownlinkBytes)}";
            // The baseline moves only after a successful query. After a failed poll, the next
            // success measures over the longer interval.
            _lastSnapshot = snap;
            _lastSnapshotAt = now;
        }
        catch { /* статистика недоступна — не критично */ }
    }

    // ── ПИНГ ──────────────────────────────────────────────────────────
    private async Task PingAllAsync()
    {
        // Works on a ToList copy, so a refresh during pinging does not affect the loop. Up to 16
        // probes run at once, each with a 3-second timeout, and each result is written to its item
        // on the UI thread.
        await Parallel.ForEachAsync(Servers.ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = 16 },
            async (item, _) =>
            {
                var latency = await TcpPing.MeasureAsync(item.Profile.Address, item.Profile.Port, timeoutMs: 3000);
                _ui.Invoke(() => item.LatencyMs = latency);
            });
    }

    // ── ЛОГ ───────────────────────────────────────────────────────────
    public ObservableCollection<string> LogLines { get; } = new();

    private void AppendLog(string line)
    {
        // Can be called from any thread and runs synchronously on the UI thread. Each line gets a
        // local time prefix, and only the newest 500 lines are kept by dropping from the front.
        _ui.Invoke(() =>
        {
            LogLines.Add($"{DateTime.Now:HH:mm:ss}  {line}");
            while (LogLines.Count > 500) LogLines.RemoveAt(0);
        });
    }

    private string BuildLogReport()
    {
        // A header of environment facts, including the device identifier and the split-tunnel
        // mode, followed by every retained log line.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("===== RalmeBex — журнал =====");
        sb.AppendLine($"Время:        {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Версия ОС:    {Environment.OSVersion}");
        sb.AppendLine($"Админ-права:  {(IsRunningAsAdmin() ? "да" : "НЕТ (TUN не поднимется!)")}");
        sb.AppendLine($"Движки:       {(_vpn.BinariesPresent ? "найдены" : "НЕ найдены")}");
        sb.AppendLine($"HWID:         {DeviceId}");
        sb.AppendLine($"Состояние:    {_vpn.State}");
        sb.AppendLine($"Сервер:       {SelectedServer?.Profile.DisplayLabel ?? "не выбран"}");
        sb.AppendLine($"Серверов:     {Servers.Count}");
        sb.AppendLine($"Split-tunnel: {_config.SplitTunnel.Mode} ({_config.SplitTunnel.Apps.Count} прил.)");
        sb.AppendLine("================================");
        foreach (var line in LogLines) sb.AppendLine(line);
        return sb.ToString();
    }

    private static bool IsRunningAsAdmin()
    {
        try
        {
            // Any failure while reading the identity is reported as not being an administrator.
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private void CopyLog()
    {
        try
        {
            // The clipboard can throw when another process holds it, so failures are only logged.
            System.Windows.Clipboard.SetText(BuildLogReport());
            AppendLog("[i] Журнал скопирован в буфер обмена.");
        }
        catch (Exception ex) { AppendLog("[!] Не удалось скопировать: " + ex.Message); }
    }

    private void OpenLink(object? parameter)
    {
        if (parameter is not string url || string.IsNullOrWhiteSpace(url)) return;

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            AppendLog("[!] Ссылка не открыта: поддерживаются только адреса http(s)://");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { AppendLog("[!] Не удалось открыть ссылку: " + ex.Message); }
    }

    private void SaveLog()
    {
        try
        {
            // The default file name carries the local date and time. Cancelling the dialog writes
            // nothing.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить журнал",
                Filter = "Текстовый файл (*.txt)|*.txt",
                FileName = $"ralmebex-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
            };
            if (dlg.ShowDialog() == true)
            {
                System.IO.File.WriteAllText(dlg.FileName, BuildLogReport());
                AppendLog("[i] Журнал сохранён: " + dlg.FileName);
            }
        }
        catch (Exception ex) { AppendLog("[!] Не удалось сохранить: " + ex.Message); }
    }

    // ── ЗАВЕРШЕНИЕ ────────────────────────────────────────────────────
    public async Task ShutdownAsync() { await _vpn.DisconnectAsync(); }
}
