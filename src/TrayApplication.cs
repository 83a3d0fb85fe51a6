/*
 * Runs a Windows tray application that supervises a Node-based MCP server and a local Python
 * knowledge-base service: it builds the context menu, tracks server health, and drives downloads,
 * installs, upgrades and restarts for both. A one-second WinForms timer is the main driver: each
 * tick refreshes the menu, polls the current download, the portable unzip and the external process
 * task, then runs the bootstrap, auto-upgrade, version-sync and watchdog checks, each gated by its
 * own retry timestamp and failure counter. Most starters refuse to begin while TaskBusy reports a
 * task or download in flight, and a finished task is dispatched by its action string to
 * HandleTaskSuccess or HandleTaskFailure, which chain the next step. Knowledge-base probes,
 * version checks, index rebuilds and the Python installer run on thread-pool threads and hand
 * results back through fields guarded by _dwgKbLock or through pending flags that the timer
 * consumes on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace TorleNix
{
    /// <summary>
    /// Derives from ApplicationContext so the message loop runs without a main form; ExitThread in
    /// ExitApplication ends it. Menu handlers, the timer and every dialog run on the UI thread;
    /// only the work passed to ThreadPool.QueueUserWorkItem runs elsewhere.
    /// </summary>
    internal sealed class TrayApplication : ApplicationContext
    {
        /// <summary>
        /// Opened by the tray double-click and the Agent Chat menu item, and quoted in the startup
        /// balloon and the About box.
        /// </summary>
        private const string AgentChatUrl = "https://mcp-portal.example/agent/chat";

        /// <summary>
        /// When true, suppresses informational balloons such as the startup greeting, first-run
        /// autostart notice and self-update notices; ShowError dialogs still appear regardless.
        /// </summary>
        private readonly bool _silent;
        private readonly TrayConfig _config;
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _menu;
        private readonly Timer _uiTimer;
        /// <summary>
        /// Background health poller; its Snapshot feeds ServerManager.Refresh, the state line and
        /// the diagnostics report, and ReloadConfig moves it to a new port with SetPort.
        /// </summary>
        private readonly HealthMonitor _health;
        /// <summary>
        /// Owns the server process or Windows service; its State is the source for icon, menu
        /// visibility and the restart watchdog.
        /// </summary>
        private readonly ServerManager _server;

        /// <summary>
        /// Disabled item used as a bold label; UpdateUi rewrites its caption with the installed
        /// server version or a not-installed marker.
        /// </summary>
        private readonly ToolStripMenuItem _headerItem;
        private readonly ToolStripMenuItem _stateItem;
        /// <summary>
        /// Start is visible only when the server is neither Running nor Starting, while stop and
        /// restart are visible only in those two states, so exactly one of the two groups shows at
        /// a time.
        /// </summary>
        private readonly ToolStripMenuItem _startItem;
        private readonly ToolStripMenuItem _stopItem;
        private readonly ToolStripMenuItem _restartItem;

        /// <summary>
        /// Submenu items are kept as fields because UpdateUi rewrites the update submenu caption
        /// when a newer version is known and rewrites the knowledge-base caption for local, remote
        /// and disconnected cases.
        /// </summary>
        private readonly ToolStripMenuItem _logsMenu;
        private readonly ToolStripMenuItem _updateMenu;
        private readonly ToolStripMenuItem _settingsMenu;

        private readonly ToolStripMenuItem _panelItem;
        private readonly ToolStripMenuItem _docsItem;
        private readonly ToolStripMenuItem _playgroundItem;
        private readonly ToolStripMenuItem _logItem;
        private readonly ToolStripMenuItem _logDirItem;
        private readonly ToolStripMenuItem _checkItem;
        private readonly ToolStripMenuItem _upgradeItem;
        private readonly ToolStripMenuItem _installItem;
        private readonly ToolStripMenuItem _nodeItem;
        private readonly ToolStripMenuItem _trayAutoItem;
        private readonly ToolStripMenuItem _serverAutoItem;
        private readonly ToolStripMenuItem _mirrorItem;
        private readonly ToolStripMenuItem _diagItem;
        private readonly ToolStripMenuItem _autoInstallItem;

        private readonly ToolStripMenuItem _autoUpgradeItem;

        private readonly ToolStripMenuItem _dwgKbMenu;
        private readonly ToolStripMenuItem _dwgKbStatusItem;
        private readonly ToolStripMenuItem _dwgKbRuntimeItem;
        /// <summary>
        /// Hidden by default; UpdateDwgKbUi shows it for a local version mismatch or a remote URL
        /// and sets a message for each case.
        /// </summary>
        private readonly ToolStripMenuItem _dwgKbVersionHintItem;
        private readonly ToolStripMenuItem _dwgKbOpenItem;
        private readonly ToolStripMenuItem _dwgKbRefreshItem;
        private readonly ToolStripMenuItem _dwgKbInstallItem;
        private readonly ToolStripMenuItem _dwgKbStartItem;
        private readonly ToolStripMenuItem _dwgKbStopItem;
        private readonly ToolStripMenuItem _dwgKbRestartItem;
        private readonly ToolStripMenuItem _dwgKbAutoStartItem;
        private readonly ToolStripMenuItem _dwgKbAutoUpgradeItem;
        private readonly ToolStripMenuItem _dwgKbRebuildItem;
        private readonly ToolStripMenuItem _dwgKbConfigItem;

        /// <summary>
        /// Last knowledge-base probe result and Python/package info. Pool threads write them under
        /// _dwgKbLock and the UI reads them under the same lock; a null status means no probe has
        /// finished yet and the menu shows a checking label.
        /// </summary>
        private DwgKbStatus _dwgKbStatus;
        private PythonInfo _dwgKbPython;
        /// <summary>
        /// Set under the lock while a status probe is queued, so RefreshDwgKbStatus never has two
        /// probes running at once; the probe thread clears it when it publishes its result.
        /// </summary>
        private bool _dwgKbBusy;
        /// <summary>
        /// True while an index rebuild request is in flight; it disables the rebuild and install
        /// items and pauses MaybeSyncDwgKbVersion.
        /// </summary>
        private bool _dwgKbBuilding;
        /// <summary>
        /// True while the silent Python installer runs on a pool thread; install, auto-start,
        /// auto-upgrade and watchdog paths all wait for it to clear.
        /// </summary>
        private bool _pythonInstalling;
        /// <summary>
        /// Set by the Python install thread when Python is found afterwards; the next timer tick
        /// clears it and continues with the pip install on the UI thread.
        /// </summary>
        private bool _dwgKbStartPipRequested;
        /// <summary>
        /// Makes the launch-time knowledge-base start run once; ReloadConfig clears it so a
        /// reloaded configuration gets another attempt.
        /// </summary>
        private bool _dwgKbAutoStartAttempted;

        /// <summary>
        /// True while an unattended install or upgrade chain runs; failures inside that chain go to
        /// ScheduleDwgKbRetry with a deferred balloon instead of modal dialogs.
        /// </summary>
        private bool _dwgKbAutoFlow;
        /// <summary>
        /// True from queuing a version check until the pool thread finishes it; other
        /// knowledge-base automation skips while it is set.
        /// </summary>
        private bool _dwgKbUpdateChecking;
        /// <summary>
        /// Asks HandleTaskSuccess to start the service after an automatic install; cleared on
        /// success and by ScheduleDwgKbRetry.
        /// </summary>
        private bool _dwgKbAutoStartAfterInstall;
        /// <summary>
        /// Set when the running service was stopped to release locked files during pip; the service
        /// is started again when the retried pip task succeeds, or when an automatic run fails or
        /// cannot launch pip.
        /// </summary>
        private bool _dwgKbRestartAfterUpgrade;

        /// <summary>
        /// Latest package version seen by the last index check; shown in menu text and diagnostics,
        /// and overwritten with null when a check fails.
        /// </summary>
        private string _dwgKbLatestVersion;
        /// <summary>
        /// Hand-off from the version-check thread: the timer swaps it to null under the lock and
        /// passes the value to AutoUpgradeDwgKb, so each discovered version triggers at most one
        /// upgrade attempt.
        /// </summary>
        private string _dwgKbPendingUpgrade;
        /// <summary>
        /// Consecutive failed automatic knowledge-base tasks; selects the backoff in
        /// ScheduleDwgKbRetry and is reset after any successful pip install or upgrade.
        /// </summary>
        private int _dwgKbTaskFailures;

        /// <summary>
        /// Cap on automatic restarts of a server in the Error state; after five attempts
        /// MaybeRestartServer stops until the server is seen Running, which resets the counter.
        /// </summary>
        private const int ServerRestartMaxFailures = 5;
        private int _serverRestartFailures;
        /// <summary>
        /// Limits the stop-server-and-retry path for locked files to one extra npm attempt per
        /// install; reset after a successful install or upgrade.
        /// </summary>
        private int _installStopRetries;
        /// <summary>
        /// Same one-retry limit for the pip path when the package files are locked; reset after a
        /// successful pip task.
        /// </summary>
        private int _dwgKbStopRetries;
        /// <summary>
        /// Set when the user stops the service so the watchdog leaves it down; StartDwgKbService
        /// and RestartDwgKbService clear it.
        /// </summary>
        private bool _dwgKbUserStopped;
        private int _dwgKbRestartFailures;
        /// <summary>
        /// Counts restarts made to bring a tray-run service up to the installed package version;
        /// capped at three and reset when versions agree or the service is not running.
        /// </summary>
        private int _dwgKbSyncFailures;

        /// <summary>
        /// Balloon contents queued from pool threads or from ScheduleDwgKbRetry; the next timer
        /// tick shows it and clears the flag, so at most one queued balloon is shown per tick and a
        /// newer one overwrites an unshown older one.
        /// </summary>
        private bool _dwgKbBalloonPending;
        private string _dwgKbBalloonTitle;
        private string _dwgKbBalloonText;
        private ToolTipIcon _dwgKbBalloonIcon;

        /// <summary>
        /// Guards the status, Python info, latest and pending versions, the busy flags and the
        /// rebuild reset shared with pool threads.
        /// </summary>
        private readonly object _dwgKbLock = new object();

        /// <summary>
        /// Icon currently on the tray; ApplyIcon assigns the new one before disposing this, and
        /// shutdown disposes the last one.
        /// </summary>
        private Icon _currentIcon;
        /// <summary>
        /// State from the previous UpdateUi; comparing it with the fresh state each tick is how
        /// transitions are detected.
        /// </summary>
        private ServerState _lastState;
        /// <summary>
        /// Only true during the constructor, so a transition seen by the constructor's own UpdateUi
        /// is not announced as a start or stop.
        /// </summary>
        private bool _firstTick = true;
        /// <summary>
        /// Silences state-change balloons around tray-initiated starts and stops; OnStateChanged
        /// also clears it once the server reaches Stopped.
        /// </summary>
        private bool _suppressNotifications;
        /// <summary>
        /// Launch time; the 3, 5, 20, 30 and 90 second warm-up delays of the automatic actions are
        /// all measured from it.
        /// </summary>
        private DateTime _createdAt = DateTime.UtcNow;
        /// <summary>
        /// Time of the last published probe; non-forced refreshes within 10 seconds of it are
        /// skipped, and RebuildDwgKb resets it to MinValue so the next refresh probes.
        /// </summary>
        private DateTime _dwgKbCheckedAt = DateTime.MinValue;
        /// <summary>
        /// MinValue means the first version check has not run yet; MaybeAutoUpgradeDwgKb then waits
        /// 30 seconds from launch instead of comparing with this time.
        /// </summary>
        private DateTime _nextDwgKbCheckAt = DateTime.MinValue;
        /// <summary>
        /// Backoff deadline set by ScheduleDwgKbRetry; auto-install, auto-start and auto-upgrade of
        /// the knowledge base all wait until it passes.
        /// </summary>
        private DateTime _dwgKbTaskRetryAt = DateTime.MinValue;

        /// <summary>
        /// One-shot for the silent update check 20 seconds after launch; it is set to true when
        /// auto-upgrade is on because MaybeAutoUpgrade already checks at that point.
        /// </summary>
        private bool _startupUpdateChecked;

        /// <summary>
        /// Next scheduled server update check; MinValue means the first check runs 20 seconds after
        /// launch.
        /// </summary>
        private DateTime _nextUpdateCheckAt = DateTime.MinValue;
        /// <summary>
        /// Earliest time of the next automatic server restart, extended by the backoff in
        /// MaybeRestartServer.
        /// </summary>
        private DateTime _serverRestartRetryAt = DateTime.MinValue;
        private DateTime _dwgKbRestartRetryAt = DateTime.MinValue;
        private DateTime _dwgKbSyncRetryAt = DateTime.MinValue;

        /// <summary>
        /// Command-line request to start the server on launch; treated like AutoStartServer for the
        /// launch start and after bootstrap.
        /// </summary>
        private readonly bool _startServerOnLaunch;
        /// <summary>
        /// Set just before exiting for a tray self-update so ExitApplication leaves the server
        /// running even when StopServerOnExit is on.
        /// </summary>
        private bool _restartForSelfUpdate;
        /// <summary>
        /// Latest server version from the last npm check or install; UpdateUi offers an upgrade
        /// only when it is newer than the installed version.
        /// </summary>
        private string _latestVersion;

        // Task state
        private string _lastNotifiedError;
        /// <summary>
        /// The one external process task tracked at a time (npm, pip, winget or msiexec); the
        /// fields below record how its completion is handled and are cleared by PollTask before
        /// dispatch.
        /// </summary>
        private LongTask _task;
        /// <summary>
        /// Output window bound to the current download or task. Each FormClosed handler clears this
        /// only if it still points at its own window, so closing an old window never detaches a
        /// newer one.
        /// </summary>
        private OutputForm _taskWindow;
        /// <summary>
        /// Selects the completion branch: check, check-silent, check-auto, install, upgrade,
        /// upgrade-auto, node, node-msi, or dwgkb-install / dwgkb-upgrade with an optional -auto
        /// suffix.
        /// </summary>
        private string _taskAction;
        /// <summary>
        /// Whether the server was busy before the task and should be restarted after it.
        /// </summary>
        private bool _restartAfterTask;
        /// <summary>
        /// Marks a task run through UAC; a failed elevated task is not offered another elevated
        /// retry.
        /// </summary>
        private bool _taskElevated;
        private bool _showTaskWindow;
        private int _activePort;
        /// <summary>
        /// Non-null from creation until PollDownload sees it finished; TaskBusy counts it as busy
        /// for the whole download.
        /// </summary>
        private DownloadJob _downloadJob;
        /// <summary>
        /// Version, architecture and URL of the current download, used for progress text and
        /// failure logs.
        /// </summary>
        private string _downloadVersion;
        private string _downloadArch;
        private string _downloadUrl;
        /// <summary>
        /// MSI package and verbose log paths, quoted in the failure message for node-msi; the
        /// winget path clears both.
        /// </summary>
        private string _nodeMsiPath;
        private string _nodeMsiLog;
        /// <summary>
        /// Set by PollTask when msiexec returns a reboot-required or reboot-initiated code, so the
        /// completion balloon asks for a reboot.
        /// </summary>
        private bool _nodeNeedsReboot;
        /// <summary>
        /// Whether the server was busy when a Node install stopped it; the completion and failure
        /// paths clear it and restart the server.
        /// </summary>
        private bool _restartAfterNodeInstall;

        // Bootstrap state
        private const int AutoInstallMaxFailures = 3;
        /// <summary>
        /// Bootstrap finished or abandoned; once set, AutoBootstrap returns immediately until
        /// ToggleAutoInstall clears it.
        /// </summary>
        private bool _autoInstallDone;
        /// <summary>
        /// Makes EnsureServerStartedOnLaunch run once, whether reached from the constructor or from
        /// a finished bootstrap.
        /// </summary>
        private bool _autoStartAttempted;
        /// <summary>
        /// Backoff deadline for the bootstrap, persisted with the failure count so a restart of the
        /// tray keeps waiting.
        /// </summary>
        private DateTime _autoInstallRetryAt = DateTime.MinValue;
        /// <summary>
        /// Limits the portable Node download to one attempt per retry cycle;
        /// ScheduleAutoInstallRetry clears it.
        /// </summary>
        private bool _portableNodeAttempted;
        /// <summary>
        /// Ensures the MSI route is tried only once after the portable route fails during
        /// bootstrap.
        /// </summary>
        private bool _msiFallbackTried;
        /// <summary>
        /// Persisted bootstrap failure count; at AutoInstallMaxFailures (3) AutoBootstrap stops
        /// starting new attempts.
        /// </summary>
        private int _autoInstallFailures;
        /// <summary>
        /// Tells PollDownload what a finished file is: "portable" goes to unzip, "python" to the
        /// silent installer, and null to the MSI installer.
        /// </summary>
        private string _downloadKind;
        /// <summary>
        /// True while the automatic bootstrap drives installs; failures then schedule retries with
        /// balloons instead of prompts and dialogs.
        /// </summary>
        private bool _bootstrapMode;
        /// <summary>
        /// Unzip job for the portable Node archive, polled each tick by PollPortableInstall.
        /// </summary>
        private PortableInstallJob _portableJob;

        /// <summary>
        /// Builds configuration, health monitor, server manager, menu and tray icon, starts the
        /// one-second timer, then takes the first state reading before any automatic start. The
        /// WinForms timer raises Tick through the message loop, so no tick can interleave with the
        /// rest of this constructor.
        /// </summary>
        public TrayApplication(bool silent, bool startServerOnLaunch)
        {
            _silent = silent;
            _startServerOnLaunch = startServerOnLaunch;
            _config = TrayConfig.Load();
            _activePort = _config.Port;
            // Restores the persisted retry time and failure count before anything can trigger the
            // bootstrap, so backoff survives a tray restart.
            LoadBootstrapState();

            ServerLocator.Resolve(_config, true);
            // Poll interval converted to milliseconds, e.g. HealthyPollSeconds of 5 becomes 5000.
            _health = new HealthMonitor(_config.Port, _config.HealthyPollSeconds * 1000);
            // An immediate check before the periodic polling, so the first state reading below has
            // a chance to use a real health result.
            _health.CheckNow();
            _health.Start();

            _server = new ServerManager(_config);

            _menu = new ContextMenuStrip();
            _menu.ShowImageMargin = false;
            _menu.ShowCheckMargin = false;
            _menu.ShowItemToolTips = true;
            // Each menu opening triggers a cached knowledge-base probe and a UI refresh, so the
            // menu reflects current state.
            _menu.Opening += OnMenuOpening;

            _headerItem = new ToolStripMenuItem("@lisp MCP Server");
            _headerItem.Enabled = false;
            _headerItem.Font = new Font(_menu.Font, FontStyle.Bold);

            // Placeholder caption; UpdateUi replaces it on the first call below.
            _stateItem = new ToolStripMenuItem("状态：正在检测…");
            _stateItem.Enabled = false;

            _startItem = new ToolStripMenuItem("启动 MCP 服务");
            _startItem.Click += (a, b) => StartServer();

            _stopItem = new ToolStripMenuItem("停止 MCP 服务");
            _stopItem.Click += (a, b) => StopServer();

            _restartItem = new ToolStripMenuItem("重启 MCP 服务");
            _restartItem.Click += (a, b) => RestartServer();

            _panelItem = new ToolStripMenuItem("打开调试面板");
            // The port is read at click time, so a port changed by ReloadConfig applies without
            // rebuilding the menu.
            _panelItem.Click += delegate { OpenUrl("http://127.0.0.1:" + _config.Port + "/debug"); };

            _docsItem = new ToolStripMenuItem("API 文档");
            _docsItem.Click += delegate { OpenUrl("http://127.0.0.1:" + _config.Port + "/api/docs"); };

            _playgroundItem = new ToolStripMenuItem("Playground（在线试用）");
            _playgroundItem.Click += delegate { OpenUrl("http://127.0.0.1:" + _config.Port + "/playground"); };

            _logItem = new ToolStripMenuItem("查看服务器日志");
            _logItem.Click += (a, b) => OpenServerLog();

            _logDirItem = new ToolStripMenuItem("打开日志目录");
            _logDirItem.Click += delegate { OpenPath(Paths.LogDir); };

            _checkItem = new ToolStripMenuItem("检查更新");
            _checkItem.ToolTipText = "对比 npm 上的最新版本，不修改任何文件";
            // The false argument makes this the manual check, which reports an up-to-date result
            // with a balloon.
            _checkItem.Click += (a, b) => CheckUpdate(false);

            _upgradeItem = new ToolStripMenuItem("升级到最新版");
            _upgradeItem.Click += (a, b) => UpgradeServer();

            _installItem = new ToolStripMenuItem("下载并安装 @lisp MCP Server");
            _installItem.Click += (a, b) => InstallServer();

            _nodeItem = new ToolStripMenuItem("安装 Node.js…");
            _nodeItem.ToolTipText = "自动下载安装 Node.js（国内走 npmmirror 镜像）";
            _nodeItem.Click += (a, b) => InstallNodeFromMirror();

            _trayAutoItem = new ToolStripMenuItem("随 Windows 启动托盘");
            _trayAutoItem.ToolTipText = "开机后自动启动托盘，由托盘拉起各服务";
            _trayAutoItem.Click += (a, b) => ToggleTrayAutostart();

            _serverAutoItem = new ToolStripMenuItem("启动托盘时自动启动 MCP");
            _serverAutoItem.ToolTipText = "关闭后托盘只做管理，不主动启动 MCP 服务";
            _serverAutoItem.Click += (a, b) => ToggleServerAutostart();

            _mirrorItem = new ToolStripMenuItem("使用 npmmirror 国内镜像");
            _mirrorItem.ToolTipText = "国内网络建议开启，下载 Node.js / npm 包更快";
            _mirrorItem.Click += (a, b) => ToggleMirror();

            _autoInstallItem = new ToolStripMenuItem("启动时自动补齐运行环境");
            _autoInstallItem.ToolTipText = "缺 Node.js / @lisp/mcp / Python / 知识库时自动下载安装";
            _autoInstallItem.Click += (a, b) => ToggleAutoInstall();

            _autoUpgradeItem = new ToolStripMenuItem("自动升级 @lisp/mcp");
            _autoUpgradeItem.Click += (a, b) => ToggleAutoUpgrade();

            _dwgKbStatusItem = new ToolStripMenuItem("图纸知识库：检测中…");
            _dwgKbStatusItem.Enabled = false;

            _dwgKbRuntimeItem = new ToolStripMenuItem("运行环境：检测中…");
            _dwgKbRuntimeItem.Enabled = false;

            _dwgKbVersionHintItem = new ToolStripMenuItem("本机与服务版本不一致");
            _dwgKbVersionHintItem.Enabled = false;
            _dwgKbVersionHintItem.Visible = false;

            _dwgKbOpenItem = new ToolStripMenuItem("打开图纸知识库");
            _dwgKbOpenItem.ToolTipText = "在浏览器里打开知识库的查询界面";
            _dwgKbOpenItem.Click += (a, b) => OpenDwgKbUi();

            _dwgKbRefreshItem = new ToolStripMenuItem("重新检测连接");
            // Forces a probe even within the 10-second cache window.
            _dwgKbRefreshItem.Click += (a, b) => RefreshDwgKbStatus(true);

            _dwgKbStartItem = new ToolStripMenuItem("启动本地知识库服务");
            _dwgKbStartItem.Click += (a, b) => StartDwgKbService();

            _dwgKbStopItem = new ToolStripMenuItem("停止本地知识库服务");
            _dwgKbStopItem.ToolTipText = "托盘启动的直接停止；外部启动的会先确认再按端口停止";
            _dwgKbStopItem.Click += (a, b) => StopDwgKbService();

            _dwgKbRestartItem = new ToolStripMenuItem("重启本地知识库服务");
            _dwgKbRestartItem.ToolTipText = "停止后用本机 Python 重新启动，升级包后可用它让新版本生效";
            _dwgKbRestartItem.Click += (a, b) => RestartDwgKbService();

            _dwgKbAutoStartItem = new ToolStripMenuItem("随托盘自动启动");
            _dwgKbAutoStartItem.ToolTipText = "未安装时自动补齐 Python 与知识库包，然后启动";
            _dwgKbAutoStartItem.Click += (a, b) => ToggleDwgKbAutoStart();

            _dwgKbAutoUpgradeItem = new ToolStripMenuItem("自动检查新版本");
            _dwgKbAutoUpgradeItem.ToolTipText = "定时查 PyPI，发现新版本静默升级，完成后自动恢复服务";
            _dwgKbAutoUpgradeItem.Click += (a, b) => ToggleDwgKbAutoUpgrade();

            _dwgKbInstallItem = new ToolStripMenuItem("安装 / 升级知识库…");
            _dwgKbInstallItem.ToolTipText = "从 PyPI 安装或升级 elvarix-dwg-kb";
            _dwgKbInstallItem.Click += (a, b) => InstallDwgKb();

            _dwgKbRebuildItem = new ToolStripMenuItem("重建索引…");
            _dwgKbRebuildItem.ToolTipText = "在知识库服务器上重建索引（管理员操作）";
            _dwgKbRebuildItem.Click += (a, b) => RebuildDwgKb();

            _dwgKbConfigItem = new ToolStripMenuItem("设置地址与 API Key…");
            _dwgKbConfigItem.Click += (a, b) => ConfigureDwgKb();

            _diagItem = new ToolStripMenuItem("环境诊断…");
            _diagItem.Click += (a, b) => ShowDiagnostics();

            ToolStripMenuItem reloadConfig = new ToolStripMenuItem("重新加载配置");
            reloadConfig.Click += (a, b) => ReloadConfig();

            ToolStripMenuItem openCfg = new ToolStripMenuItem("打开配置文件");
            openCfg.Click += delegate { OpenPath(Paths.TrayConfigPath); };

            ToolStripMenuItem about = new ToolStripMenuItem("关于 @lisp MCP…");
            about.Click += (a, b) => ShowAbout();

            ToolStripMenuItem exit = new ToolStripMenuItem("退出托盘");
            exit.Click += (a, b) => ExitApplication();

            ToolStripMenuItem agentChat = new ToolStripMenuItem("打开 Agent Chat");
            agentChat.ToolTipText = "在浏览器打开 " + AgentChatUrl;
            agentChat.Click += delegate { OpenUrl(AgentChatUrl); };

            // Submenus are assembled from the field items so UpdateUi can later toggle their text,
            // visibility and enabled state.
            _logsMenu = CreateSubmenu("日志与诊断");
            _logsMenu.DropDownItems.Add(_logItem);
            _logsMenu.DropDownItems.Add(_logDirItem);
            _logsMenu.DropDownItems.Add(new ToolStripSeparator());
            _logsMenu.DropDownItems.Add(_panelItem);
            _logsMenu.DropDownItems.Add(_docsItem);
            _logsMenu.DropDownItems.Add(_playgroundItem);
            _logsMenu.DropDownItems.Add(new ToolStripSeparator());
            _logsMenu.DropDownItems.Add(_diagItem);

            _dwgKbMenu = CreateSubmenu("图纸知识库");
            _dwgKbMenu.DropDownItems.Add(_dwgKbRuntimeItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbVersionHintItem);
            _dwgKbMenu.DropDownItems.Add(new ToolStripSeparator());
            _dwgKbMenu.DropDownItems.Add(_dwgKbOpenItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbStartItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbStopItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbRestartItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbRefreshItem);
            _dwgKbMenu.DropDownItems.Add(new ToolStripSeparator());
            _dwgKbMenu.DropDownItems.Add(_dwgKbInstallItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbRebuildItem);
            _dwgKbMenu.DropDownItems.Add(new ToolStripSeparator());
            _dwgKbMenu.DropDownItems.Add(_dwgKbAutoStartItem);
            _dwgKbMenu.DropDownItems.Add(_dwgKbAutoUpgradeItem);
            _dwgKbMenu.DropDownItems.Add(new ToolStripSeparator());
            _dwgKbMenu.DropDownItems.Add(_dwgKbConfigItem);

            _updateMenu = CreateSubmenu("更新与安装");
            _updateMenu.DropDownItems.Add(_checkItem);
            _updateMenu.DropDownItems.Add(_upgradeItem);
            _updateMenu.DropDownItems.Add(new ToolStripSeparator());
            _updateMenu.DropDownItems.Add(_installItem);
            _updateMenu.DropDownItems.Add(_nodeItem);

            _settingsMenu = CreateSubmenu("设置");
            _settingsMenu.DropDownItems.Add(_trayAutoItem);
            _settingsMenu.DropDownItems.Add(_serverAutoItem);
            _settingsMenu.DropDownItems.Add(_autoInstallItem);
            _settingsMenu.DropDownItems.Add(_autoUpgradeItem);
            _settingsMenu.DropDownItems.Add(_mirrorItem);
            _settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            _settingsMenu.DropDownItems.Add(reloadConfig);
            _settingsMenu.DropDownItems.Add(openCfg);

            // Top-level order: labels, primary actions, submenus, then About and Exit.
            _menu.Items.Add(_headerItem);
            _menu.Items.Add(_stateItem);
            _menu.Items.Add(_dwgKbStatusItem);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(agentChat);
            _menu.Items.Add(_startItem);
            _menu.Items.Add(_stopItem);
            _menu.Items.Add(_restartItem);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(_dwgKbMenu);
            _menu.Items.Add(_logsMenu);
            _menu.Items.Add(_settingsMenu);
            _menu.Items.Add(_updateMenu);
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(about);
            _menu.Items.Add(exit);

            // Starts with the Stopped icon; ApplyIcon replaces it after the first state reading.
            _currentIcon = IconFactory.Create(ServerState.Stopped);
            _tray = new NotifyIcon();
            _tray.Icon = _currentIcon;
            _tray.Text = "@lisp MCP Server";
            _tray.ContextMenuStrip = _menu;
            _tray.Visible = true;
            // Double-click opens the Agent Chat page rather than the local debug panel.
            _tray.DoubleClick += (a, b) => OpenUrl(AgentChatUrl);

            // One-second tick paces every poll and automatic action in this class.
            _uiTimer = new Timer();
            _uiTimer.Interval = 1000;
            _uiTimer.Tick += OnUiTimer;
            _uiTimer.Start();

            // Forced probe so the knowledge-base line fills in soon after launch instead of
            // waiting for the menu to open.
            RefreshDwgKbStatus(true);

            // Recording the refreshed state in _lastState before UpdateUi means UpdateUi usually
            // sees no change, so ApplyIcon is called explicitly to show the correct icon.
            _server.Refresh(_health.Snapshot);
            _lastState = _server.State;
            UpdateUi();
            ApplyIcon(_server.State);
            _firstTick = false;

            // Runs before any server start so first-run autostart registration happens even if the
            // start fails.
            EnsureDefaultAutostart();

            // The launch start happens here only when auto-install is off or both Node and the
            // server package are already present; otherwise AutoBootstrap starts the server once
            // it has finished setting up.
            if (_config.AutoStartServer || _startServerOnLaunch)
            {
                ServerInfo launchInfo = ServerLocator.Resolve(_config, false);
                if (!_config.AutoInstall || (!string.IsNullOrEmpty(launchInfo.NodePath) && launchInfo.IsInstalled))
                {
                    EnsureServerStartedOnLaunch();
                }
            }

            if (!_silent)
            {
                Balloon("@lisp MCP 托盘已启动", "双击图标打开 " + AgentChatUrl + "，右键查看更多操作。", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Builds a submenu whose drop-down shows the check margin, so the Checked toggles in the
        /// settings and knowledge-base menus are visible, while images stay hidden.
        /// </summary>
        private static ToolStripMenuItem CreateSubmenu(string text)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            ToolStripDropDownMenu dropDown = item.DropDown as ToolStripDropDownMenu;
            if (dropDown != null)
            {
                dropDown.ShowImageMargin = false;
                dropDown.ShowCheckMargin = true;
                dropDown.ShowItemToolTips = true;
            }
            return item;
        }

        /// <summary>
        /// One-shot start used at launch and after bootstrap. It leaves things alone if health
        /// already reports OK on the port or the Windows service is running, starts the server with
        /// notifications muted, and on failure logs and warns unless silent.
        /// </summary>
        private void EnsureServerStartedOnLaunch()
        {
            if (_autoStartAttempted) return;
            _autoStartAttempted = true;

            HealthSnapshot health = _health.Snapshot;
            if (health != null && health.Ok) return;
            if (ServiceHelper.IsRunning()) return;

            try
            {
                _suppressNotifications = true;
                _server.Start();
                _suppressNotifications = false;
                AppLog.Write("auto-start server on tray launch");
            }
            catch (Exception ex)
            {
                _suppressNotifications = false;
                AppLog.Write("自动启动服务失败: " + ex.Message);
                if (!_silent)
                {
                    Balloon("服务未启动", ex.Message, ToolTipIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Enables Windows autostart only on the very first run. The marker file records that the
        /// default was applied; its content is only a timestamp, existence is what matters, so a
        /// user who later turns autostart off is not overridden.
        /// </summary>
        private void EnsureDefaultAutostart()
        {
            try
            {
                if (File.Exists(Paths.AutostartDefaultPath))
                {
                    return;
                }

                bool firstTime = false;
                // If autostart is already on, it is left as is and only the marker is written, so
                // no first-time balloon appears.
                if (!AutostartHelper.IsEnabled())
                {
                    AutostartHelper.SetEnabled(true);
                    firstTime = true;
                }

                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllText(Paths.AutostartDefaultPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), new UTF8Encoding(false));

                AppLog.Write(firstTime ? "首次启动：已自动加入 Windows 开机自启" : "首次启动：开机自启已存在，保持不变");

                if (firstTime && !_silent)
                {
                    Balloon("已加入开机自启", "托盘将随 Windows 自动启动。\r\n如不需要，可在右键菜单「随 Windows 启动托盘」中关闭。", ToolTipIcon.Info);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("设置默认开机自启失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Bootstrap step called each tick while auto-install is on and not done. It respects the
        /// backoff and busy task, marks the environment ready when Node and the package are found,
        /// gives up after three recorded failures, downloads portable Node when Node is missing,
        /// and otherwise runs the npm install.
        /// </summary>
        private void AutoBootstrap()
        {
            if (!_config.AutoInstall) return;
            if (_autoInstallDone) return;
            if (DateTime.UtcNow < _autoInstallRetryAt) return;
            if (TaskBusy()) return;

            try
            {
                ServerInfo info = ServerLocator.Resolve(_config, false);
                // Re-evaluated every call, so a manual Node or package install made in the
                // meantime also finishes the bootstrap.
                bool ready = !string.IsNullOrEmpty(info.NodePath) && info.IsInstalled;
                if (ready)
                {
                    _autoInstallDone = true;
                    _bootstrapMode = false;
                    // The persisted count is rewritten only when it was non-zero, avoiding a file
                    // write on every ready check.
                    if (_autoInstallFailures > 0)
                    {
                        _autoInstallFailures = 0;
                        SaveBootstrapState();
                    }
                    AppLog.Write("auto-install: 运行环境就绪 node=" + info.NodePath + " version=" + info.VersionText);
                    if (_config.AutoStartServer || _startServerOnLaunch)
                    {
                        EnsureServerStartedOnLaunch();
                    }
                    return;
                }

                // With three failures recorded the method returns without marking done, so it
                // keeps re-checking readiness on later ticks but starts no new install.
                if (_autoInstallFailures >= AutoInstallMaxFailures)
                {
                    return;
                }

                if (string.IsNullOrEmpty(info.NodePath))
                {
                    StartPortableNode();
                    return;
                }

                _bootstrapMode = true;
                AppLog.Write("auto-install: 正在安装 @lisp/mcp");
                InstallServer();
            }
            catch (Exception ex)
            {
                AppLog.Write("auto-install 异常: " + ex);
                ScheduleAutoInstallRetry();
            }
        }

        /// <summary>
        /// Records a bootstrap failure and sets the backoff: failure 1 waits 1 minute, failure 2
        /// waits 5, later ones 30; e.g. the second failure sets the retry five minutes from now.
        /// The portable flag is cleared so the next cycle may download again, and state is
        /// persisted.
        /// </summary>
        private void ScheduleAutoInstallRetry()
        {
            _autoInstallFailures++;
            int delayMinutes = _autoInstallFailures <= 1 ? 1 : (_autoInstallFailures <= 2 ? 5 : 30);
            _autoInstallRetryAt = DateTime.UtcNow.AddMinutes(delayMinutes);
            AppLog.Write("auto-install 第 " + _autoInstallFailures + " 次失败，" + delayMinutes + " 分钟后重试");
            _portableNodeAttempted = false;
            SaveBootstrapState();
        }

        /// <summary>
        /// Writes the retry time as a round-trip ("o") string on the first line and the invariant
        /// failure count on the second; write errors are ignored and only lose persistence.
        /// </summary>
        private void SaveBootstrapState()
        {
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllText(Paths.BootstrapStatePath,
                    _autoInstallRetryAt.ToString("o") + Environment.NewLine + _autoInstallFailures.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the two-line state file. RoundtripKind keeps the UTC kind written by
        /// SaveBootstrapState, so the time compares correctly with DateTime.UtcNow; a missing or
        /// malformed line leaves that default in place.
        /// </summary>
        private void LoadBootstrapState()
        {
            try
            {
                if (!File.Exists(Paths.BootstrapStatePath)) return;
                string[] lines = File.ReadAllLines(Paths.BootstrapStatePath);
                DateTime parsedTime;
                if (lines.Length >= 1 && DateTime.TryParse(lines[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsedTime))
                {
                    _autoInstallRetryAt = parsedTime;
                }
                int parsedCount;
                if (lines.Length >= 2 && int.TryParse(lines[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsedCount))
                {
                    _autoInstallFailures = parsedCount;
                }
            }
            catch
            {
                // On any read error only the retry time is reset; the failure count keeps whatever
                // was parsed before the error.
                _autoInstallRetryAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Starts the no-admin Node download during bootstrap, at most once per retry cycle. It
        /// records the download as "portable" so PollDownload unzips it, opens a fresh output
        /// window and starts the job.
        /// </summary>
        private void StartPortableNode()
        {
            if (_portableNodeAttempted) return;
            _portableNodeAttempted = true;
            _bootstrapMode = true;

            string version = _config.NodeVersion;
            string arch = DetectNodeArch();
            string url = BuildNodeZipUrl(version, arch);
            // E.g. version 20.11.1 on x64 saves node-v20.11.1-win-x64.zip in the download
            // directory.
            string zipPath = Path.Combine(Paths.DownloadDir, "node-v" + version + "-win-" + arch + ".zip");

            _downloadKind = "portable";
            _downloadVersion = version;
            _downloadArch = arch;
            _downloadUrl = url;
            _portableJob = null;
            _downloadJob = new DownloadJob(url, zipPath);

            // Any previous window is closed first; its FormClosed handler does not clear the new
            // one because the reference check fails.
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                try { _taskWindow.Close(); } catch { }
            }
            OutputForm window = new OutputForm("自动安装 Node.js v" + version, "", true);
            window.FormClosed += (a, b) =>
            {
                if (object.ReferenceEquals(_taskWindow, window))
                {
                    _taskWindow = null;
                }
            };
            _taskWindow = window;
            window.Show();
            window.Append("未检测到 Node.js，正在自动下载（无需管理员权限）\r\n");
            window.Append("下载地址：" + url + "\r\n");
            window.Append("安装目录：" + Paths.PortableNodeDir + "\r\n\r\n");

            Balloon("自动安装中", "未检测到 Node.js，正在下载 v" + version + "…", ToolTipIcon.Info);
            AppLog.Write("auto-install: 下载 portable Node.js " + url);
            _downloadJob.Start();
            // If the job already reports finished right after Start, its result is handled now
            // instead of on the next tick.
            if (_downloadJob.Finished)
            {
                PollDownload();
            }
        }

        /// <summary>
        /// Builds the portable zip URL, using the npmmirror Node mirror when none is configured.
        /// Trailing slashes are trimmed so the result is e.g.
        /// &lt;mirror&gt;/v20.11.1/node-v20.11.1-win-x64.zip with a single separator.
        /// </summary>
        private string BuildNodeZipUrl(string version, string arch)
        {
            string mirror = _config.NodeMirror;
            if (string.IsNullOrEmpty(mirror))
            {
                mirror = "https://npmmirror.com/mirrors/node";
            }
            return mirror.TrimEnd('/') + "/v" + version + "/node-v" + version + "-win-" + arch + ".zip";
        }

        /// <summary>
        /// Consumes a finished unzip job once. On success it deletes the zip and invalidates the
        /// locator cache, so the next AutoBootstrap tick finds Node and moves on to the npm
        /// install; on failure it schedules a bootstrap retry.
        /// </summary>
        private void PollPortableInstall()
        {
            PortableInstallJob job = _portableJob;
            if (job == null || !job.Finished) return;
            _portableJob = null;

            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                if (job.Success)
                {
                    _taskWindow.Append("\r\nNode.js 解压完成：" + job.NodePath + "\r\n");
                    _taskWindow.SetStatus("Node.js 就绪，正在继续安装 @lisp/mcp…");
                }
                else
                {
                    _taskWindow.Append("\r\nNode.js 解压失败：" + job.Error + "\r\n");
                    _taskWindow.SetFinished(false, -1);
                }
            }

            if (!job.Success)
            {
                AppLog.Write("auto-install: portable Node.js 解压失败 " + job.Error);
                ScheduleAutoInstallRetry();
                Balloon("自动安装 Node.js 失败", job.Error, ToolTipIcon.Warning);
                return;
            }

            AppLog.Write("auto-install: portable Node.js 就绪 " + job.NodePath);
            try { File.Delete(job.ZipPath); } catch { }
            ServerLocator.Invalidate();
        }

        /// <summary>
        /// Timer body. Order matters: the menu is refreshed first, then download, unzip and task
        /// results are polled so their chained steps can run, then queued balloons and hand-offs,
        /// and finally the time-gated automation. An exception is logged and skips the rest of that
        /// tick only.
        /// </summary>
        private void OnUiTimer(object sender, EventArgs e)
        {
            try
            {
                UpdateUi();
                PollDownload();
                PollPortableInstall();
                PollTask();
                if (_dwgKbBalloonPending)
                {
                    _dwgKbBalloonPending = false;
                    Balloon(_dwgKbBalloonTitle, _dwgKbBalloonText, _dwgKbBalloonIcon);
                }
                // Continues the pip install after Python was installed, passing the auto-flow flag
                // so an unattended chain stays unattended.
                if (_dwgKbStartPipRequested)
                {
                    _dwgKbStartPipRequested = false;
                    InstallDwgKb(_dwgKbAutoFlow);
                }
                string pendingUpgrade = null;
                // The pending version is swapped out under the lock, so a version found by the
                // pool thread is acted on once.
                lock (_dwgKbLock)
                {
                    if (_dwgKbPendingUpgrade != null)
                    {
                        pendingUpgrade = _dwgKbPendingUpgrade;
                        _dwgKbPendingUpgrade = null;
                    }
                }
                if (pendingUpgrade != null)
                {
                    AutoUpgradeDwgKb(pendingUpgrade);
                }
                // The bootstrap starts 3 seconds after launch to let the first UI refresh settle.
                if (_config.AutoInstall && !_autoInstallDone)
                {
                    if ((DateTime.UtcNow - _createdAt).TotalSeconds > 3)
                    {
                        AutoBootstrap();
                    }
                }
                // Knowledge-base auto-start waits 5 seconds and for any task or Python install to
                // finish; the one-shot flag is only set once the start path reaches a decision.
                if (_config.DwgKbAutoStart && !_dwgKbAutoStartAttempted)
                {
                    if ((DateTime.UtcNow - _createdAt).TotalSeconds > 5 && !TaskBusy() && !_pythonInstalling)
                    {
                        EnsureDwgKbStartedOnLaunch();
                    }
                }
                // The startup update check fires once after 20 seconds, and only when auto-upgrade
                // is off, because MaybeAutoUpgrade performs its own first check at the same point.
                if (_config.CheckUpdateOnStart && !_config.AutoUpgrade && !_startupUpdateChecked)
                {
                    if ((DateTime.UtcNow - _createdAt).TotalSeconds > 20)
                    {
                        _startupUpdateChecked = true;
                        CheckUpdate(true);
                    }
                }
                // Each of these applies its own gates and deadlines and usually returns at once.
                MaybeAutoUpgrade();
                MaybeAutoUpgradeDwgKb();
                MaybeSyncDwgKbVersion();
                MaybeRestartServer();
                MaybeRestartDwgKbService();
            }
            catch (Exception ex)
            {
                AppLog.Write("UI 定时器异常: " + ex);
            }
        }

        /// <summary>
        /// A non-forced probe honours the 10-second cache; its result arrives on a pool thread and
        /// appears on a later refresh.
        /// </summary>
        private void OnMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RefreshDwgKbStatus(false);
            UpdateUi();
        }

        /// <summary>
        /// Refreshes the server state and all menu text, visibility and enabled states. On a
        /// transition it applies the icon and calls OnStateChanged before updating _lastState,
        /// because the handler needs the old state.
        /// </summary>
        private void UpdateUi()
        {
            HealthSnapshot health = _health.Snapshot;
            ServerState state = _server.Refresh(health);

            if (state != _lastState)
            {
                ApplyIcon(state);
                OnStateChanged(_lastState, state);
                _lastState = state;
            }

            // The non-forcing resolve is used here because this runs every second.
            ServerInfo info = ServerLocator.Resolve(_config, false);

            _headerItem.Text = "@lisp MCP 服务  " + (string.IsNullOrEmpty(info.Version) ? "(未安装)" : "v" + info.Version);

            string text = "MCP 服务：";
            switch (state)
            {
                case ServerState.Running: text += "运行中"; break;
                case ServerState.Starting: text += "启动中 / 等待响应"; break;
                case ServerState.Stopping: text += "正在停止…"; break;
                case ServerState.Error: text += "异常"; break;
                default: text += "已停止"; break;
            }
            text += " · 端口 " + _config.Port;
            // CAD details are appended only when health reports OK, e.g. "running · port 8765 ·
            // <CAD summary>".
            if (health != null && health.Ok)
            {
                text += " · " + health.CadSummary();
            }
            _stateItem.Text = text;

            // Starting counts as running, so stop and restart are offered while the server is
            // still coming up.
            bool running = state == ServerState.Running || state == ServerState.Starting;
            bool busy = _task != null && !_task.Finished;
            // Start, stop and restart are blocked only by a process task; the update and install
            // items are also blocked during a download.
            bool taskBusy = busy || _downloadJob != null;

            _startItem.Visible = !running;
            _startItem.Enabled = !running && state != ServerState.Stopping && !busy;
            _stopItem.Visible = running;
            _stopItem.Enabled = running && !busy;
            _restartItem.Visible = running;
            _restartItem.Enabled = running && !busy;

            _panelItem.Enabled = state == ServerState.Running;
            _docsItem.Enabled = state == ServerState.Running;
            _playgroundItem.Enabled = state == ServerState.Running;

            _checkItem.Enabled = !taskBusy;
            _upgradeItem.Enabled = !taskBusy;
            _installItem.Enabled = !taskBusy;
            _installItem.Text = info.IsInstalled ? "重新安装 / 修复安装" : "下载并安装 @lisp MCP Server";
            _nodeItem.Enabled = !taskBusy;
            _nodeItem.Text = "安装 Node.js v" + _config.NodeVersion + "…";
            // Upgrade text changes only when the last seen latest version is newer than the
            // installed one; otherwise the neutral captions are restored.
            if (!string.IsNullOrEmpty(_latestVersion) && VersionUtil.IsNewer(_latestVersion, info.Version))
            {
                _upgradeItem.Text = "升级到 v" + _latestVersion + "（当前 " + info.VersionText + "）";
                _updateMenu.Text = "更新与安装（有新版 v" + _latestVersion + "）";
            }
            else
            {
                _upgradeItem.Text = "升级到最新版";
                _updateMenu.Text = "更新与安装";
            }

            _trayAutoItem.Checked = AutostartHelper.IsEnabled();
            _serverAutoItem.Checked = _config.AutoStartServer;
            _mirrorItem.Checked = !string.IsNullOrEmpty(_config.NpmRegistry);
            _autoInstallItem.Checked = _config.AutoInstall;
            _autoUpgradeItem.Checked = _config.AutoUpgrade;
            // A non-positive AutoUpgradeHours is shown as 1, the same fallback the schedulers use.
            _autoUpgradeItem.Text = "自动升级 @lisp/mcp（每 " + (_config.AutoUpgradeHours > 0 ? _config.AutoUpgradeHours : 1) + " 小时）";

            // Keeps the tooltip within 63 characters, the limit this code assumes for
            // NotifyIcon.Text.
            _tray.Text = Truncate("@lisp MCP · " + StateText(state) + " · 端口 " + _config.Port, 63);

            UpdateDwgKbUi();
        }

        /// <summary>
        /// Queues a background probe of the knowledge-base URL plus a Python lookup. The lock
        /// check-and-set prevents overlapping probes, and a non-forced call reuses a result younger
        /// than 10 seconds. The URL is captured before queuing so the probe uses one consistent
        /// value.
        /// </summary>
        private void RefreshDwgKbStatus(bool force)
        {
            lock (_dwgKbLock)
            {
                if (_dwgKbBusy) return;
                if (!force && _dwgKbStatus != null && (DateTime.UtcNow - _dwgKbCheckedAt).TotalSeconds < 10)
                {
                    return;
                }
                _dwgKbBusy = true;
            }
            string url = _config.DwgKbUrl;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // 2500 ms timeout keeps a dead service from holding the probe thread for long.
                DwgKbStatus probed = DwgKbClient.Check(url, 2500);
                PythonInfo python = null;
                // Python lookup is best effort; on failure the previously cached Python info is
                // kept.
                try { python = PythonLocator.Resolve(_config, false); } catch { }
                // Python metadata can briefly lag pip (e.g. 0.15.4 vs 0.15.3): re-read once so a healthy
                // 0.15.3 service is not mistaken for an outdated local install → restart spam.
                if (python != null && python.HasPackage && probed.Reachable && DwgKbServer.IsLocalUrl(url)
                    && !string.IsNullOrEmpty(probed.Version) && !string.IsNullOrEmpty(python.PackageVersion)
                    && !VersionsEqual(probed.Version, python.PackageVersion))
                {
                    try
                    {
                        PythonLocator.Invalidate();
                        PythonInfo fresh = PythonLocator.Resolve(_config, true);
                        if (fresh != null && fresh.HasPackage) python = fresh;
                    }
                    catch { }
                }
                // Results and the busy flag are published together so the UI never sees a cleared
                // busy flag with stale data.
                lock (_dwgKbLock)
                {
                    _dwgKbStatus = probed;
                    if (python != null) _dwgKbPython = python;
                    _dwgKbCheckedAt = DateTime.UtcNow;
                    _dwgKbBusy = false;
                }
            });
        }

        /// <summary>
        /// Copies shared state under the lock, then derives the status line, tooltip, version hint
        /// and item states. A version mismatch is considered only for a local URL with both the
        /// served and installed versions known.
        /// </summary>
        private void UpdateDwgKbUi()
        {
            DwgKbStatus status;
            PythonInfo python;
            string latest;
            lock (_dwgKbLock)
            {
                status = _dwgKbStatus;
                python = _dwgKbPython;
                latest = _dwgKbLatestVersion;
            }

            bool connected = status != null && status.Reachable;
            bool local = DwgKbServer.IsLocalUrl(_config.DwgKbUrl);
            bool pythonOk = python != null && python.HasPackage;
            // IsRunning reports the tray-started process; an externally started service can be
            // reachable while this is false.
            bool serverRunning = DwgKbServer.IsRunning();
            string serverVersion = connected ? (status.Version ?? "").Trim() : "";
            string pythonVersion = pythonOk ? (python.PackageVersion ?? "").Trim() : "";
            bool localOutOfSync = false;
            if (local && !string.IsNullOrEmpty(serverVersion) && !string.IsNullOrEmpty(pythonVersion))
            {
                localOutOfSync = !VersionsEqual(serverVersion, pythonVersion);
            }

            if (status == null)
            {
                _dwgKbStatusItem.Text = "图纸知识库：检测中…";
            }
            else if (!status.Reachable)
            {
                _dwgKbStatusItem.Text = "图纸知识库：未连接";
            }
            else
            {
                string text = "图纸知识库：在线";
                if (serverVersion.Length > 0) text += " · 服务 v" + serverVersion;
                // Triple count uses FormatCount, e.g. 1234567 becomes "123.5万".
                if (status.Triples > 0) text += " · " + FormatCount(status.Triples) + "条三元组";
                if (!status.RdfLoaded) text += " · 索引加载中";
                // The upgrading note appears while a newer latest version is known than the
                // installed package, which is when an automatic upgrade is pending or running.
                if (!string.IsNullOrEmpty(latest) && pythonOk && VersionUtil.IsNewer(latest, pythonVersion))
                {
                    text += " · 正在升级到 v" + latest + "…";
                }
                _dwgKbStatusItem.Text = text;
            }
            string tip = _config.DwgKbUrl;
            if (serverVersion.Length > 0) tip += "\n服务版本：v" + serverVersion;
            if (pythonVersion.Length > 0) tip += "\n本机版本：v" + pythonVersion;
            _dwgKbStatusItem.ToolTipText = tip;

            _dwgKbRuntimeItem.Text = python == null ? "运行环境：检测中…" : python.RuntimeText;
            // Four mismatch cases: a tray-run service older than the package is being restarted by
            // MaybeSyncDwgKbVersion; a tray-run service newer than the package suggests upgrading;
            // an older external service needs a manual restart; otherwise the local package is
            // behind. E.g. served 0.15.3 with local 0.15.4 and tray-run gives the restart message.
            if (localOutOfSync)
            {
                bool servingOlder = VersionUtil.IsNewer(pythonVersion, serverVersion);
                if (serverRunning && servingOlder)
                {
                    _dwgKbVersionHintItem.Text = "服务 v" + serverVersion + " 落后于本机 v" + pythonVersion + "，自动重启服务中…";
                }
                else if (serverRunning)
                {
                    _dwgKbVersionHintItem.Text = "服务 v" + serverVersion + " 比本机 v" + pythonVersion + " 新，可点「升级知识库」";
                }
                else if (servingOlder)
                {
                    _dwgKbVersionHintItem.Text = "服务 v" + serverVersion + " 落后于本机 v" + pythonVersion + "（外部服务，需手动重启）";
                }
                else
                {
                    _dwgKbVersionHintItem.Text = "本机 v" + pythonVersion + " 落后于服务 v" + serverVersion + "，可点「升级知识库」";
                }
                _dwgKbVersionHintItem.Visible = true;
            }
            else if (!local)
            {
                _dwgKbVersionHintItem.Text = "远程服务，启动/停止请在服务器上操作";
                _dwgKbVersionHintItem.Visible = true;
            }
            else
            {
                _dwgKbVersionHintItem.Visible = false;
            }

            // Install stays disabled while a rebuild, a Python install or any task is in progress.
            _dwgKbInstallItem.Enabled = !_dwgKbBuilding && !_pythonInstalling && !TaskBusy();
            if (pythonOk)
            {
                string installText = "升级知识库（当前 v" + pythonVersion;
                if (!string.IsNullOrEmpty(latest) && VersionUtil.IsNewer(latest, pythonVersion))
                {
                    installText += " → v" + latest;
                }
                _dwgKbInstallItem.Text = installText + "）…";
            }
            else
            {
                _dwgKbInstallItem.Text = "安装知识库…";
            }
            _dwgKbOpenItem.Enabled = connected;
            _dwgKbRebuildItem.Enabled = connected && !_dwgKbBuilding;
            if (!local)
            {
                _dwgKbMenu.Text = connected ? "图纸知识库（远程）" : "图纸知识库（远程，未连接）";
            }
            else
            {
                _dwgKbMenu.Text = connected ? "图纸知识库" : "图纸知识库（未连接）";
            }

            // Service controls exist only for a local URL. Start needs the package and nothing
            // answering or tray-running; stop and restart accept a reachable external service too,
            // which then goes through the confirmation dialog.
            bool localIdle = local && !_dwgKbBuilding && !_pythonInstalling && !TaskBusy();
            _dwgKbStartItem.Visible = local;
            _dwgKbStartItem.Enabled = localIdle && pythonOk && !connected && !serverRunning;
            _dwgKbStopItem.Visible = local;
            _dwgKbStopItem.Enabled = localIdle && (serverRunning || connected);
            _dwgKbRestartItem.Visible = local;
            _dwgKbRestartItem.Enabled = localIdle && pythonOk && (serverRunning || connected);

            _dwgKbAutoStartItem.Checked = _config.DwgKbAutoStart;
            _dwgKbAutoStartItem.Enabled = local;
            _dwgKbAutoUpgradeItem.Checked = _config.DwgKbAutoUpgrade;
            _dwgKbAutoUpgradeItem.Enabled = local;
        }

        /// <summary>
        /// Trailing slashes are trimmed so the UI path is appended with a single separator.
        /// </summary>
        private void OpenDwgKbUi()
        {
            OpenUrl(_config.DwgKbUrl.TrimEnd('/') + "/ui");
        }

        /// <summary>
        /// Starts the local service with the resolved Python. Quiet mode, used by the watchdogs,
        /// suppresses the info balloons and turns a launch failure into a scheduled retry instead
        /// of a dialog. If the port already listens nothing is started and only a probe runs.
        /// </summary>
        private void StartDwgKbService(bool quiet = false)
        {
            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            if (!python.HasPackage)
            {
                if (!quiet)
                {
                    Balloon("尚未安装知识库", "先用菜单「图纸知识库 → 安装 / 升级知识库…」安装 elvarix-dwg-kb。", ToolTipIcon.Info);
                }
                return;
            }
            // 8322 is used when the configured URL carries no port.
            int port = DwgKbServer.PortOf(_config.DwgKbUrl, 8322);
            if (DwgKbServer.IsPortListening(port))
            {
                if (!quiet)
                {
                    Balloon("知识库已在运行", "端口 " + port + " 已有服务在监听。", ToolTipIcon.Info);
                }
                RefreshDwgKbStatus(true);
                return;
            }
            string error;
            Process process = DwgKbServer.Start(python, _config.DwgKbUrl, out error);
            if (process == null)
            {
                if (quiet)
                {
                    AppLog.Write("dwg-kb: 自动启动失败 " + error);
                    ScheduleDwgKbRetry("知识库服务启动失败：" + error);
                    return;
                }
                ShowError("启动知识库失败", error);
                return;
            }
            // The started balloon is shown in quiet mode too; success clears the user-stopped flag
            // and the watchdog failure counter.
            Balloon("知识库服务已启动", "PID " + process.Id + " · " + _config.DwgKbUrl + "\r\n首次加载索引可能需要几十秒。", ToolTipIcon.Info);
            _dwgKbUserStopped = false;
            _dwgKbRestartFailures = 0;
            RefreshDwgKbStatus(true);
            UpdateDwgKbUi();
        }

        /// <summary>
        /// Stops the local service: the tray-started process directly, or an external listener by
        /// port after ConfirmStopExternalDwgKb. A successful stop sets the user-stopped flag so the
        /// watchdog does not bring it back.
        /// </summary>
        private void StopDwgKbService()
        {
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                Balloon("仅支持本机服务", "当前连接的是远程知识库，请在服务器上停止它。", ToolTipIcon.Info);
                return;
            }
            string error;
            if (!DwgKbServer.IsRunning())
            {
                int port = DwgKbServer.PortOf(_config.DwgKbUrl, 8322);
                if (!ConfirmStopExternalDwgKb(port))
                {
                    return;
                }
                if (!DwgKbServer.StopListener(port, out error))
                {
                    ShowError("停止知识库失败", error);
                    return;
                }
            }
            else if (!DwgKbServer.Stop(out error))
            {
                ShowError("停止知识库失败", error);
                return;
            }
            _dwgKbUserStopped = true;
            Balloon("知识库服务已停止", "", ToolTipIcon.Info);
            RefreshDwgKbStatus(true);
            UpdateDwgKbUi();
        }

        /// <summary>
        /// Stops whatever serves the local port (the tray process directly, an external listener
        /// only after confirmation) and starts it again with the local Python, clearing the
        /// user-stopped flag. With nothing running it simply starts.
        /// </summary>
        private void RestartDwgKbService()
        {
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                Balloon("仅支持本机服务", "当前连接的是远程知识库，请在服务器上重启它。", ToolTipIcon.Info);
                return;
            }
            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            if (!python.HasPackage)
            {
                Balloon("尚未安装知识库", "先用「安装 / 升级知识库…」安装 elvarix-dwg-kb。", ToolTipIcon.Info);
                return;
            }
            int port = DwgKbServer.PortOf(_config.DwgKbUrl, 8322);
            string error;
            if (DwgKbServer.IsRunning())
            {
                if (!DwgKbServer.Stop(out error))
                {
                    ShowError("重启知识库失败", error);
                    return;
                }
            }
            else if (DwgKbServer.IsPortListening(port))
            {
                if (!ConfirmStopExternalDwgKb(port))
                {
                    return;
                }
                if (!DwgKbServer.StopListener(port, out error))
                {
                    ShowError("重启知识库失败", error);
                    return;
                }
            }
            _dwgKbUserStopped = false;
            AppLog.Write("dwg-kb: manual restart");
            StartDwgKbService();
        }

        /// <summary>
        /// Returns true only after three checks pass and the user answers Yes: something listens on
        /// the port, its PID can be found (greater than zero), and its image name is recognized as
        /// a knowledge-base process. Each failed check shows an error and returns false.
        /// </summary>
        private bool ConfirmStopExternalDwgKb(int port)
        {
            if (!DwgKbServer.IsPortListening(port))
            {
                ShowError("停止知识库失败", "端口 " + port + " 上没有运行中的知识库服务。");
                return false;
            }
            string imageName;
            int pid = DwgKbServer.FindListener(port, out imageName);
            if (pid <= 0)
            {
                ShowError("停止知识库失败", "无法确定端口 " + port + " 上的进程。");
                return false;
            }
            if (!DwgKbServer.IsKnowledgeBaseProcess(imageName))
            {
                ShowError("停止知识库失败", "端口 " + port + " 被 " + (imageName ?? "未知进程") + "（PID " + pid + "）占用，不像是知识库服务，已取消。");
                return false;
            }
            string who = string.IsNullOrEmpty(imageName) ? "python" : imageName;
            DialogResult result = MessageBox.Show("端口 " + port + " 上的知识库不是托盘启动的：\r\n\r\n" + who + "（PID " + pid + "）\r\n\r\n停止它吗？如果它由 Windows 服务/系统服务启动，建议改用服务管理器。",
                "@lisp MCP 托盘 - 知识库", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Saves the toggled setting first. Turning it on while no tray process runs either
        /// provisions the package (when missing and auto-install is on) or starts the service in
        /// non-quiet mode, which explains by balloon if nothing can be started.
        /// </summary>
        private void ToggleDwgKbAutoStart()
        {
            _config.DwgKbAutoStart = !_config.DwgKbAutoStart;
            _config.Save();
            UpdateDwgKbUi();
            if (_config.DwgKbAutoStart && !DwgKbServer.IsRunning())
            {
                PythonInfo python = PythonLocator.Resolve(_config, false);
                if (!python.HasPackage && _config.AutoInstall)
                {
                    AutoInstallDwgKb();
                }
                else
                {
                    StartDwgKbService(false);
                }
            }
        }

        /// <summary>
        /// Turning auto-upgrade on clears the next-check time and the retry backoff, so the check
        /// runs on a following tick once the 30-second launch delay has passed.
        /// </summary>
        private void ToggleDwgKbAutoUpgrade()
        {
            _config.DwgKbAutoUpgrade = !_config.DwgKbAutoUpgrade;
            _config.Save();
            UpdateDwgKbUi();
            if (_config.DwgKbAutoUpgrade)
            {
                _nextDwgKbCheckAt = DateTime.MinValue;
                _dwgKbTaskRetryAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Launch-time start of the local service. The one-shot flag is set for every final outcome
        /// (disabled, remote, port already listening, no package without auto-install, provisioning
        /// started, start attempted) but not while busy or in backoff, so the timer tries again
        /// later.
        /// </summary>
        private void EnsureDwgKbStartedOnLaunch()
        {
            if (!_config.DwgKbAutoStart)
            {
                _dwgKbAutoStartAttempted = true;
                return;
            }
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                _dwgKbAutoStartAttempted = true;
                return;
            }
            if (DwgKbServer.IsPortListening(DwgKbServer.PortOf(_config.DwgKbUrl, 8322)))
            {
                _dwgKbAutoStartAttempted = true;
                return;
            }
            if (_dwgKbAutoFlow || _pythonInstalling || TaskBusy()) return;
            if (DateTime.UtcNow < _dwgKbTaskRetryAt) return;
            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            if (!python.HasPackage)
            {
                if (!_config.AutoInstall)
                {
                    _dwgKbAutoStartAttempted = true;
                    return;
                }
                AppLog.Write("dwg-kb: auto-provision（Python=" + (python.HasPython ? python.Version : "未安装") + "）");
                _dwgKbAutoStartAttempted = true;
                AutoInstallDwgKb();
                return;
            }
            _dwgKbAutoStartAttempted = true;
            AppLog.Write("dwg-kb: auto-start on launch");
            StartDwgKbService(false);
        }

        /// <summary>
        /// Periodic check that runs when either auto-upgrade or auto-install is on and the URL is
        /// local. The first run waits 30 seconds after launch, later runs every AutoUpgradeHours (1
        /// if not positive). The next time is set before doing work, so a failing check does not
        /// repeat every tick.
        /// </summary>
        private void MaybeAutoUpgradeDwgKb()
        {
            if (!_config.DwgKbAutoUpgrade && !_config.AutoInstall)
            {
                return;
            }
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                return;
            }
            if (TaskBusy() || _pythonInstalling || _dwgKbUpdateChecking || _dwgKbAutoFlow) return;
            DateTime now = DateTime.UtcNow;
            if (_nextDwgKbCheckAt == DateTime.MinValue)
            {
                if ((now - _createdAt).TotalSeconds < 30) return;
            }
            else if (now < _nextDwgKbCheckAt)
            {
                return;
            }
            if (now < _dwgKbTaskRetryAt)
            {
                return;
            }
            int hours = _config.AutoUpgradeHours > 0 ? _config.AutoUpgradeHours : 1;
            _nextDwgKbCheckAt = now.AddHours(hours);

            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            // A missing package is provisioned only when both auto-install and auto-start are on;
            // otherwise nothing happens until the next scheduled check.
            if (!python.HasPackage)
            {
                if (_config.AutoInstall && _config.DwgKbAutoStart)
                {
                    AutoInstallDwgKb();
                }
                return;
            }
            if (!_config.DwgKbAutoUpgrade)
            {
                return;
            }
            StartDwgKbVersionCheck(python);
        }

        /// <summary>
        /// Sets the checking flag before queuing so other automation pauses, then asks the package
        /// index for the latest version on a pool thread. The result is published under the lock; a
        /// newer version becomes the pending upgrade, e.g. installed 0.15.3 with latest 0.15.4
        /// queues 0.15.4.
        /// </summary>
        private void StartDwgKbVersionCheck(PythonInfo info)
        {
            _dwgKbUpdateChecking = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                string latest = PythonRunner.CheckLatestVersion(info, "elvarix-dwg-kb", out error);
                bool newer = !string.IsNullOrEmpty(latest) && VersionUtil.IsNewer(latest, info.PackageVersion);
                lock (_dwgKbLock)
                {
                    _dwgKbUpdateChecking = false;
                    _dwgKbLatestVersion = latest;
                    if (newer)
                    {
                        _dwgKbPendingUpgrade = latest;
                    }
                }
                if (string.IsNullOrEmpty(latest))
                {
                    AppLog.Write("dwg-kb update check failed: " + error);
                }
                else if (newer)
                {
                    AppLog.Write("dwg-kb update: " + info.PackageVersion + " -> " + latest);
                }
            });
        }

        /// <summary>
        /// Re-checks on the UI thread because the package may have changed since the check; it
        /// proceeds only if the package exists and is still older. The pip run has no window and
        /// uses the dwgkb-upgrade-auto action so completion handling stays unattended.
        /// </summary>
        private void AutoUpgradeDwgKb(string latest)
        {
            if (TaskBusy() || _pythonInstalling) return;
            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            if (!python.HasPackage || !VersionUtil.IsNewer(latest, python.PackageVersion))
            {
                return;
            }
            _dwgKbAutoFlow = true;
            AppLog.Write("dwg-kb auto-upgrade: " + python.PackageVersion + " -> " + latest);
            if (!_silent)
            {
                Balloon("正在自动升级知识库", "elvarix-dwg-kb " + python.PackageVersion + " → " + latest + "，完成后自动恢复服务。", ToolTipIcon.Info);
            }
            RunPipTask(python, "自动升级知识库（v" + latest + "）", "dwgkb-upgrade-auto", false);
        }

        /// <summary>
        /// Entry for unattended installation: it refuses during an auto flow, Python install, busy
        /// task, backoff or remote URL, then marks the flow and asks for a start once the install
        /// succeeds.
        /// </summary>
        private void AutoInstallDwgKb()
        {
            if (_dwgKbAutoFlow || _pythonInstalling)
            {
                return;
            }
            if (TaskBusy())
            {
                return;
            }
            if (DateTime.UtcNow < _dwgKbTaskRetryAt)
            {
                return;
            }
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                return;
            }
            _dwgKbAutoFlow = true;
            _dwgKbAutoStartAfterInstall = true;
            AppLog.Write("dwg-kb auto: 开始自动安装");
            InstallDwgKb(true);
        }

        /// <summary>
        /// Ends the current unattended knowledge-base flow with a backoff: failure 1 waits 5
        /// minutes, failure 2 waits 30, later ones 180. E.g. the third failure defers both retries
        /// and the next version check by three hours, and a warning balloon is queued for the timer
        /// to show.
        /// </summary>
        private void ScheduleDwgKbRetry(string reason)
        {
            _dwgKbTaskFailures++;
            int delayMinutes = _dwgKbTaskFailures <= 1 ? 5 : (_dwgKbTaskFailures <= 2 ? 30 : 180);
            _dwgKbTaskRetryAt = DateTime.UtcNow.AddMinutes(delayMinutes);
            _dwgKbAutoFlow = false;
            _dwgKbAutoStartAfterInstall = false;
            AppLog.Write("dwg-kb auto: " + reason + "（第 " + _dwgKbTaskFailures + " 次失败，" + delayMinutes + " 分钟后重试）");
            _nextDwgKbCheckAt = _dwgKbTaskRetryAt;
            _dwgKbBalloonTitle = "知识库自动安装/升级失败";
            _dwgKbBalloonText = reason + "\r\n将在 " + delayMinutes + " 分钟后自动重试。";
            _dwgKbBalloonIcon = ToolTipIcon.Warning;
            _dwgKbBalloonPending = true;
        }

        /// <summary>
        /// Watchdog for the server, active only with AutoStartServer, 30 seconds after launch and
        /// with no task running. Only the Error state triggers a restart; Stopped is left alone.
        /// Running resets the failure count.
        /// </summary>
        private void MaybeRestartServer()
        {
            if (!_config.AutoStartServer) return;
            if ((DateTime.UtcNow - _createdAt).TotalSeconds < 30) return;
            if (TaskBusy()) return;
            if (_server.State == ServerState.Running)
            {
                _serverRestartFailures = 0;
                return;
            }
            if (_server.State != ServerState.Error) return;
            if (_serverRestartFailures >= ServerRestartMaxFailures) return;
            if (DateTime.UtcNow < _serverRestartRetryAt) return;

            _serverRestartFailures++;
            // Wait before the next attempt by attempt number: 1, 2, 5, 10, then 30 minutes. E.g.
            // the third attempt starts now and the next is allowed five minutes later.
            int delayMinutes = _serverRestartFailures <= 1 ? 1 : (_serverRestartFailures <= 2 ? 2 : (_serverRestartFailures <= 3 ? 5 : (_serverRestartFailures <= 4 ? 10 : 30)));
            _serverRestartRetryAt = DateTime.UtcNow.AddMinutes(delayMinutes);
            AppLog.Write("auto-restart: MCP 服务异常退出，第 " + _serverRestartFailures + " 次自动拉起（开始 " + delayMinutes + " 分钟退避）");
            try
            {
                _suppressNotifications = true;
                _server.Start();
                _suppressNotifications = false;
            }
            catch (Exception ex)
            {
                _suppressNotifications = false;
                AppLog.Write("auto-restart: 拉起失败 " + ex.Message);
                // The repeated-failure balloon appears only when the fifth attempt itself throws;
                // earlier failures are only logged.
                if (_serverRestartFailures >= ServerRestartMaxFailures)
                {
                    Balloon("MCP 服务反复异常退出", "已尝试自动重启 " + ServerRestartMaxFailures + " 次，请查看服务器日志。", ToolTipIcon.Error);
                }
            }
        }

        /// <summary>
        /// Watchdog that brings the local service back when auto-start is on and the user has not
        /// stopped it. It waits 90 seconds after launch and for all tasks and flows to finish; a
        /// tray process or any listener on the port counts as healthy and resets the counter.
        /// </summary>
        private void MaybeRestartDwgKbService()
        {
            if (!_config.DwgKbAutoStart)
            {
                return;
            }
            if (_dwgKbUserStopped)
            {
                return;
            }
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                return;
            }
            if ((DateTime.UtcNow - _createdAt).TotalSeconds < 90)
            {
                return;
            }
            if (TaskBusy() || _pythonInstalling || _dwgKbAutoFlow || _dwgKbUpdateChecking)
            {
                return;
            }
            if (DateTime.UtcNow < _dwgKbRestartRetryAt)
            {
                return;
            }
            if (DwgKbServer.IsRunning())
            {
                _dwgKbRestartFailures = 0;
                return;
            }
            int port = DwgKbServer.PortOf(_config.DwgKbUrl, 8322);
            if (DwgKbServer.IsPortListening(port))
            {
                _dwgKbRestartFailures = 0;
                return;
            }
            PythonInfo python = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = python; }
            if (!python.HasPackage)
            {
                return;
            }
            if (_dwgKbRestartFailures >= 5)
            {
                return;
            }
            _dwgKbRestartFailures++;
            // Up to five quiet starts, waiting 1, 2, 5 and then 15 minutes before each next one.
            int delayMinutes = _dwgKbRestartFailures <= 1 ? 1 : (_dwgKbRestartFailures <= 2 ? 2 : (_dwgKbRestartFailures <= 3 ? 5 : 15));
            _dwgKbRestartRetryAt = DateTime.UtcNow.AddMinutes(delayMinutes);
            AppLog.Write("dwg-kb: 服务未运行，自动拉起（第 " + _dwgKbRestartFailures + " 次，开始 " + delayMinutes + " 分钟退避）");
            StartDwgKbService(true);
        }

        /// <summary>
        /// Restarts the tray-run service when it reports an older version than the installed
        /// package, e.g. served 0.15.3 with local 0.15.4 after a pip upgrade. It uses the cached
        /// probe result, makes at most three attempts spaced 5, 10 and 15 minutes apart, and resets
        /// the count when versions agree or the service is not tray-run.
        /// </summary>
        private void MaybeSyncDwgKbVersion()
        {
            if (!DwgKbServer.IsLocalUrl(_config.DwgKbUrl))
            {
                return;
            }
            if (TaskBusy() || _pythonInstalling || _dwgKbAutoFlow || _dwgKbUpdateChecking || _dwgKbBuilding)
            {
                return;
            }
            if (DateTime.UtcNow < _dwgKbSyncRetryAt)
            {
                return;
            }
            // Only the tray-started process is restarted; an external service out of sync only
            // gets the hint in the menu.
            if (!DwgKbServer.IsRunning())
            {
                _dwgKbSyncFailures = 0;
                return;
            }
            DwgKbStatus status;
            PythonInfo python;
            lock (_dwgKbLock)
            {
                status = _dwgKbStatus;
                python = _dwgKbPython;
            }
            if (status == null || !status.Reachable)
            {
                return;
            }
            if (python == null || !python.HasPackage)
            {
                return;
            }
            string serverVersion = (status.Version ?? "").Trim();
            string localVersion = (python.PackageVersion ?? "").Trim();
            if (serverVersion.Length == 0 || localVersion.Length == 0)
            {
                return;
            }
            if (!VersionUtil.IsNewer(localVersion, serverVersion))
            {
                _dwgKbSyncFailures = 0;
                return;
            }
            if (_dwgKbSyncFailures >= 3)
            {
                return;
            }
            _dwgKbSyncFailures++;
            _dwgKbSyncRetryAt = DateTime.UtcNow.AddMinutes(_dwgKbSyncFailures * 5);
            AppLog.Write("dwg-kb: 服务 v" + serverVersion + " 落后于本机 v" + localVersion + "，第 " + _dwgKbSyncFailures + " 次自动重启以应用新版本");
            string error;
            if (!DwgKbServer.Stop(out error))
            {
                AppLog.Write("dwg-kb: 版本同步重启失败 " + error);
                return;
            }
            StartDwgKbService(true);
        }

        /// <summary>
        /// Asks the server to rebuild its index after confirmation. URL and key are captured on the
        /// UI thread, the request runs on a pool thread with a 30-second timeout, and the outcome
        /// is queued as a balloon. Resetting the check time makes the next refresh probe again.
        /// </summary>
        private void RebuildDwgKb()
        {
            if (_dwgKbBuilding) return;
            if (MessageBox.Show("将请求知识库重建索引：\r\n" + _config.DwgKbUrl + "\r\n\r\n重建在服务端后台运行（数分钟），期间旧索引仍可查询。\r\n继续吗？",
                "@lisp MCP 托盘 - 知识库", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _dwgKbBuilding = true;
            string baseUrl = _config.DwgKbUrl;
            string key = _config.DwgKbApiKey;
            UpdateDwgKbUi();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure = null;
                try
                {
                    DwgKbClient.Build(baseUrl, key, 30000);
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }
                if (failure == null)
                {
                    _dwgKbBalloonTitle = "知识库重建已提交";
                    _dwgKbBalloonText = "服务端正在后台重建索引，完成后自动生效。";
                    _dwgKbBalloonIcon = ToolTipIcon.Info;
                }
                else
                {
                    _dwgKbBalloonTitle = "知识库重建失败";
                    _dwgKbBalloonText = failure;
                    _dwgKbBalloonIcon = ToolTipIcon.Error;
                }
                _dwgKbBalloonPending = true;
                lock (_dwgKbLock)
                {
                    _dwgKbBuilding = false;
                    _dwgKbCheckedAt = DateTime.MinValue;
                }
            });
        }

        /// <summary>
        /// Applies the dialog values only on OK, normalizes and saves them, then forces a probe so
        /// the menu reflects the new address.
        /// </summary>
        private void ConfigureDwgKb()
        {
            using (DwgKbSettingsForm dlg = new DwgKbSettingsForm(_config.DwgKbUrl, _config.DwgKbApiKey))
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                _config.DwgKbUrl = dlg.UrlValue;
                _config.DwgKbApiKey = dlg.ApiKeyValue;
                _config.Normalize();
                _config.Save();
                RefreshDwgKbStatus(true);
                UpdateDwgKbUi();
            }
        }

        /// <summary>
        /// Installs or upgrades the package with pip, chaining a Python install first when needed.
        /// Manual calls explain problems with balloons, prompts and dialogs; automatic calls log
        /// and schedule retries. The action name encodes install versus upgrade and the -auto
        /// suffix, e.g. an automatic run with the package present uses dwgkb-upgrade-auto.
        /// </summary>
        private void InstallDwgKb(bool auto = false)
        {
            if (_pythonInstalling)
            {
                if (!auto) Balloon("请稍候", "正在安装 Python，完成后会自动继续。", ToolTipIcon.Info);
                return;
            }
            if (TaskBusy())
            {
                if (!auto) Balloon("请稍候", "已有下载/更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            // Re-resolved here so the decision uses current Python state rather than the cached
            // probe.
            PythonInfo info = PythonLocator.Resolve(_config, false);
            lock (_dwgKbLock) { _dwgKbPython = info; }
            UpdateDwgKbUi();

            if (!info.HasPython)
            {
                if (auto)
                {
                    AppLog.Write("dwg-kb auto: 未检测到 Python，开始自动下载安装");
                    _dwgKbAutoFlow = true;
                    InstallPythonFromMirror();
                }
                else
                {
                    PromptInstallPython();
                }
                return;
            }
            if (!info.HasPip)
            {
                if (auto)
                {
                    ScheduleDwgKbRetry("Python " + info.Version + " 缺少 pip");
                    return;
                }
                ShowError("无法安装知识库", "检测到 Python " + info.Version + "，但 pip 不可用。\r\n\r\n请重新安装 Python（勾选 pip），或手动执行：\r\n" + info.PythonPath + " -m ensurepip --upgrade");
                return;
            }

            string title = info.HasPackage ? "升级知识库（PyPI）" : "安装知识库（PyPI）";
            string action = (info.HasPackage ? "dwgkb-upgrade" : "dwgkb-install") + (auto ? "-auto" : "");
            // Manual runs clear the auto-flow flag so their failures are reported with dialogs.
            _dwgKbAutoFlow = auto;
            if (auto)
            {
                AppLog.Write("dwg-kb auto: " + title);
            }
            RunPipTask(info, title, action, !auto);
        }

        /// <summary>
        /// Asks before downloading Python; declining leaves things as they are.
        /// </summary>
        private void PromptInstallPython()
        {
            string version = _config.PythonVersion;
            string arch = PythonRunner.DetectArch();
            DialogResult ans = MessageBox.Show("未检测到 Python 3.10+。知识库（elvarix-dwg-kb）是 Python 包，需要先安装 Python。\r\n\r\n是否自动下载并安装 Python v" + version + "（" + arch + "）？\r\n约 25 MB，安装到用户目录：\r\n" + Paths.PythonDir + "\r\n（无需管理员权限，不改系统 PATH）",
                "@lisp MCP 托盘 - 知识库", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ans != DialogResult.Yes) return;
            InstallPythonFromMirror();
        }

        /// <summary>
        /// Downloads the Python installer; marking the download as "python" makes PollDownload hand
        /// the file to StartPythonInstall. The download directory is created here because the job
        /// saves straight into it.
        /// </summary>
        private void InstallPythonFromMirror()
        {
            if (_pythonInstalling) return;
            string version = _config.PythonVersion;
            string arch = PythonRunner.DetectArch();
            string url = PythonRunner.BuildInstallerUrl(_config, version, arch);
            string exePath = Path.Combine(Paths.DownloadDir, "python-" + version + "-" + arch + ".exe");
            try { Directory.CreateDirectory(Paths.DownloadDir); } catch { }

            _downloadKind = "python";
            _downloadVersion = version;
            _downloadArch = arch;
            _downloadUrl = url;
            _downloadJob = new DownloadJob(url, exePath);

            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                try { _taskWindow.Close(); } catch { }
            }
            OutputForm window = new OutputForm("自动安装 Python v" + version, "", true);
            window.FormClosed += (a, b) =>
            {
                if (object.ReferenceEquals(_taskWindow, window)) _taskWindow = null;
            };
            _taskWindow = window;
            window.Show();
            window.Append("未检测到 Python 3.10+，正在自动下载 v" + version + "（" + arch + "）\r\n");
            window.Append("下载地址：" + url + "\r\n");
            window.Append("安装目录：" + Paths.PythonDir + "（无需管理员权限）\r\n\r\n");
            Balloon("正在安装 Python", "下载 v" + version + "，完成后自动安装知识库…", ToolTipIcon.Info);
            AppLog.Write("python: 下载 " + url);
            _downloadJob.Start();
            if (_downloadJob.Finished) PollDownload();
        }

        /// <summary>
        /// Sets the installing flag on the UI thread, then runs the silent installer on a pool
        /// thread, deletes the installer and re-resolves Python. Success is judged by whether
        /// Python is found afterwards, not by the exit code. Results travel back through the
        /// pip-request and balloon flags the timer reads.
        /// </summary>
        private void StartPythonInstall(string installerPath)
        {
            _pythonInstalling = true;
            string targetDir = Paths.PythonDir;
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.SetStatus("正在安装 Python 到用户目录（无需管理员权限）…");
            }
            AppLog.Write("python: 静默安装 " + installerPath + " -> " + targetDir);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string detail;
                int exitCode = PythonRunner.InstallSilently(installerPath, targetDir, out detail);
                try { File.Delete(installerPath); } catch { }
                PythonLocator.Invalidate();
                PythonInfo info = PythonLocator.Resolve(_config, true);
                _pythonInstalling = false;
                lock (_dwgKbLock) { _dwgKbPython = info; }
                if (info.HasPython)
                {
                    _dwgKbStartPipRequested = true;
                    _dwgKbBalloonTitle = "Python 已安装";
                    _dwgKbBalloonText = "Python " + info.Version + "，继续安装知识库…";
                    _dwgKbBalloonIcon = ToolTipIcon.Info;
                }
                else if (_dwgKbAutoFlow)
                {
                    // In the auto flow a failure ends the chain with a backoff, including the exit
                    // code when no detail text was returned.
                    ScheduleDwgKbRetry("安装 Python 失败" + (string.IsNullOrEmpty(detail) ? "（退出码 " + exitCode + "）" : "：" + detail));
                }
                else
                {
                    _dwgKbBalloonTitle = "安装 Python 失败";
                    _dwgKbBalloonText = string.IsNullOrEmpty(detail) ? "安装程序退出码 " + exitCode : detail;
                    _dwgKbBalloonIcon = ToolTipIcon.Error;
                }
                _dwgKbBalloonPending = true;
            });
        }

        /// <summary>
        /// Overload for manual runs that always shows the output window.
        /// </summary>
        private void RunPipTask(PythonInfo info, string title, string action)
        {
            RunPipTask(info, title, action, true);
        }

        /// <summary>
        /// Starts pip for the package as the tracked task. When busy, an automatic run schedules a
        /// retry and a manual one gets a balloon. Any older output window, such as the Python
        /// download window, is closed and detached, so automatic runs proceed without a window.
        /// </summary>
        private void RunPipTask(PythonInfo info, string title, string action, bool showWindow)
        {
            if (TaskBusy())
            {
                if (!showWindow)
                {
                    ScheduleDwgKbRetry("已有下载/更新任务正在进行");
                    return;
                }
                Balloon("请稍候", "已有下载/更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            string logFile = NewTaskLogFile("pip");
            LongTask task = new LongTask(title, logFile);
            task.AppendLine("Python: " + info.PythonPath);
            task.AppendLine("命令: " + info.PythonPath + " -m pip install --upgrade elvarix-dwg-kb");
            task.AppendLine("");
            Process process = PythonRunner.CreatePipInstall(info.PythonPath, "elvarix-dwg-kb",
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); },
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); });
            // If pip cannot be started, an automatic run first restarts a service stopped for the
            // upgrade, then schedules a retry; a manual run gets an error dialog.
            if (process == null)
            {
                task.Dispose();
                if (showWindow)
                {
                    ShowError(title, "无法启动 Python 进程，请检查安装是否完整。");
                }
                else
                {
                    if (_dwgKbRestartAfterUpgrade)
                    {
                        _dwgKbRestartAfterUpgrade = false;
                        StartDwgKbService(true);
                    }
                    ScheduleDwgKbRetry("无法启动 pip 进程");
                }
                return;
            }
            _task = task;
            _taskAction = action;
            _restartAfterTask = false;
            _taskElevated = false;
            _showTaskWindow = showWindow;
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                try { _taskWindow.Close(); } catch { }
            }
            _taskWindow = null;
            task.Attach(process);
            if (showWindow)
            {
                ShowTaskWindow(title, task);
            }
        }

        /// <summary>
        /// Short state label for the tooltip and diagnostics; any other state reads as stopped.
        /// </summary>
        private static string StateText(ServerState state)
        {
            switch (state)
            {
                case ServerState.Running: return "运行中";
                case ServerState.Starting: return "启动中";
                case ServerState.Stopping: return "停止中";
                case ServerState.Error: return "异常";
                default: return "已停止";
            }
        }

        /// <summary>
        /// Cuts to the first maxLength characters; null becomes empty.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (value == null) return "";
            if (value.Length <= maxLength) return value;
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Assigns the new icon to the tray before disposing the old one, so the tray never holds a
        /// disposed icon.
        /// </summary>
        private void ApplyIcon(ServerState state)
        {
            Icon next = IconFactory.Create(state);
            Icon previous = _currentIcon;
            _currentIcon = next;
            _tray.Icon = next;
            if (previous != null) try { previous.Dispose(); } catch { }
        }

        /// <summary>
        /// Chooses the balloon for a state transition. The first transition is swallowed, muted
        /// transitions are swallowed until Stopped re-enables notifications, and an error message
        /// is announced once until the server runs again, e.g. two crashes with the same text
        /// produce one balloon.
        /// </summary>
        private void OnStateChanged(ServerState oldState, ServerState newState)
        {
            if (_firstTick)
            {
                _firstTick = false;
                return;
            }
            if (_suppressNotifications)
            {
                if (newState == ServerState.Stopped)
                {
                    _suppressNotifications = false;
                }
                return;
            }

            if (newState == ServerState.Error && !string.IsNullOrEmpty(_server.LastError))
            {
                if (_lastNotifiedError != _server.LastError)
                {
                    _lastNotifiedError = _server.LastError;
                    Balloon("服务异常退出", _server.LastError, ToolTipIcon.Error);
                }
                return;
            }

            if (newState == ServerState.Running)
            {
                _lastNotifiedError = null;
            }

            // Start is announced from Starting or Stopped; stop is announced only when coming from
            // Running.
            if (newState == ServerState.Running && (oldState == ServerState.Starting || oldState == ServerState.Stopped))
            {
                HealthSnapshot health = _health.Snapshot;
                string detail = health != null ? health.CadSummary() : "正在获取 CAD 状态";
                Balloon("服务已启动", "端口 " + _config.Port + "，" + detail, ToolTipIcon.Info);
            }
            else if (newState == ServerState.Stopped && oldState == ServerState.Running)
            {
                Balloon("服务已停止", "端口 " + _config.Port + " 已释放。", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Manual start. With a Windows service installed the manager starts it without local
        /// checks; otherwise missing Node or a missing package leads to install prompts instead of
        /// a start. Notifications are enabled so a start balloon appears.
        /// </summary>
        private void StartServer()
        {
            try
            {
                bool installed;
                bool running;
                ServiceHelper.Query(out installed, out running, true);
                if (installed)
                {
                    _suppressNotifications = false;
                    _server.Start();
                    UpdateUi();
                    return;
                }

                ServerInfo info = ServerLocator.Resolve(_config, true);
                if (string.IsNullOrEmpty(info.NodePath))
                {
                    PromptInstallNode();
                    return;
                }
                if (!info.IsInstalled)
                {
                    PromptInstallServer();
                    return;
                }
                _suppressNotifications = false;
                _server.Start();
                UpdateUi();
            }
            catch (Exception ex)
            {
                ShowError("启动服务失败", ex.Message);
            }
        }

        /// <summary>
        /// Muted so an intentional stop does not raise the stopped balloon; OnStateChanged clears
        /// the mute when Stopped is reached.
        /// </summary>
        private void StopServer()
        {
            _suppressNotifications = true;
            _server.StopAsync();
        }

        private void RestartServer()
        {
            // Not muted, so the started balloon appears when the server returns to Running.
            _suppressNotifications = false;
            _server.RestartAsync();
        }

        private void PromptInstallNode()
        {
            if (TaskBusy())
            {
                Balloon("请稍候", "Node.js 下载/安装或其他更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            string arch = DetectNodeArch();
            DialogResult answer = MessageBox.Show(
                "未检测到 Node.js。\r\n\r\n是否从 npmmirror 下载并安装 Node.js v" + _config.NodeVersion + "（" + arch + "）？\r\n安装包约 30 MB，安装时需要管理员授权。",
                "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            InstallNodeFromMirror();
        }

        /// <summary>
        /// Picks the Node package architecture. PROCESSOR_ARCHITEW6432 holds the native
        /// architecture when a 32-bit process runs on 64-bit Windows, so checking both finds ARM64
        /// from either process kind; otherwise a 64-bit OS means x64, else x86.
        /// </summary>
        private static string DetectNodeArch()
        {
            string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            string wow = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "").ToUpperInvariant();
            if (arch.IndexOf("ARM64", StringComparison.Ordinal) >= 0 || wow.IndexOf("ARM64", StringComparison.Ordinal) >= 0)
            {
                return "arm64";
            }
            if (Environment.Is64BitOperatingSystem)
            {
                return "x64";
            }
            return "x86";
        }

        /// <summary>
        /// MSI names have no "win-" part, e.g. &lt;mirror&gt;/v20.11.1/node-v20.11.1-x64.msi.
        /// </summary>
        private string BuildNodeMsiUrl(string version, string arch)
        {
            string mirror = _config.NodeMirror;
            if (string.IsNullOrEmpty(mirror))
            {
                mirror = "https://npmmirror.com/mirrors/node";
            }
            return mirror.TrimEnd('/') + "/v" + version + "/node-v" + version + "-" + arch + ".msi";
        }

        /// <summary>
        /// Downloads the Node MSI from the mirror. An existing Node triggers an overwrite
        /// confirmation; during bootstrap Node is absent so no prompt appears. The reboot and
        /// restart flags are reset for this run, and with no download kind PollDownload treats the
        /// finished file as an MSI.
        /// </summary>
        private void InstallNodeFromMirror()
        {
            if (TaskBusy())
            {
                Balloon("请稍候", "已有下载/安装任务正在进行。", ToolTipIcon.Info);
                return;
            }

            string arch = DetectNodeArch();
            ServerInfo existing = ServerLocator.Resolve(_config, true);
            if (!string.IsNullOrEmpty(existing.NodePath))
            {
                DialogResult answer = MessageBox.Show(
                    "检测到已有 Node.js：\r\n" + existing.NodePath + "\r\n\r\n仍要下载并安装 v" + _config.NodeVersion + "（" + arch + "）吗？\r\n安装会覆盖现有的 Node.js。",
                    "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (answer != DialogResult.Yes) return;
            }

            string version = _config.NodeVersion;
            string url = BuildNodeMsiUrl(version, arch);
            _restartAfterNodeInstall = false;
            _nodeNeedsReboot = false;
            string msiPath = Path.Combine(Paths.DownloadDir, "node-v" + version + "-" + arch + ".msi");
            _downloadVersion = version;
            _downloadArch = arch;
            _downloadUrl = url;
            _nodeMsiPath = msiPath;
            _nodeMsiLog = null;
            _downloadJob = new DownloadJob(url, msiPath);

            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                try { _taskWindow.Close(); } catch { }
            }
            OutputForm window = new OutputForm("下载 Node.js v" + version, "", true);
            window.FormClosed += (a, b) =>
            {
                if (object.ReferenceEquals(_taskWindow, window))
                {
                    _taskWindow = null;
                }
            };
            _taskWindow = window;
            window.Show();
            window.Append("下载地址：" + url + "\r\n");
            window.Append("保存到：" + msiPath + "\r\n\r\n");
            AppLog.Write("download Node.js " + version + " " + arch + " from " + url);
            _downloadJob.Start();
            if (_downloadJob.Finished)
            {
                PollDownload();
            }
        }

        /// <summary>
        /// Updates progress every tick and, once the job finishes, routes the file: failed or
        /// size-mismatched downloads go to the Python or Node failure paths, portable zips to the
        /// unzip job, Python installers to the silent install, and anything else to msiexec.
        /// </summary>
        private void PollDownload()
        {
            DownloadJob job = _downloadJob;
            if (job == null) return;

            long received = job.Received;
            long total = job.Total;
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                string label = "正在下载 " + (_downloadKind == "python" ? "Python" : "Node.js") + " v" + _downloadVersion + "（" + _downloadArch + "）：" + FormatBytes(received);
                if (total > 0)
                {
                    // Integer percentage, e.g. 15 MB received of 30 MB gives 50%.
                    label += " / " + FormatBytes(total) + "  " + ((received * 100) / total).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                }
                _taskWindow.SetStatus(label);
            }

            if (!job.Finished) return;
            // Cleared before handling so TaskBusy is false and the chained steps below can start
            // new work.
            _downloadJob = null;

            bool success = job.Success;
            string error = job.Error;
            string filePath = job.FilePath;
            long expected = job.Total;
            job.Dispose();

            if (!success)
            {
                if (_taskWindow != null && !_taskWindow.IsDisposed)
                {
                    _taskWindow.Append("\r\n下载失败：" + error + "\r\n");
                    _taskWindow.SetFinished(false, -1);
                }
                if (_downloadKind == "python")
                {
                    _downloadKind = null;
                    AppLog.Write("python installer download failed: " + error + " url=" + _downloadUrl);
                    if (_dwgKbAutoFlow)
                    {
                        ScheduleDwgKbRetry("下载 Python 安装包失败：" + error);
                    }
                    else
                    {
                        Balloon("下载 Python 失败", error + "\r\n可稍后重试，或手动安装 Python 3.10+。", ToolTipIcon.Warning);
                    }
                    return;
                }
                AppLog.Write("Node.js download failed: " + error + " url=" + _downloadUrl);
                OnNodeDownloadFailed(error);
                return;
            }

            long actual = 0;
            // A file that cannot be measured counts as length 0, which fails the check whenever
            // the expected size is known.
            try { actual = new FileInfo(filePath).Length; } catch { }
            // Only checked when the server reported a total; an unknown size accepts any file.
            if (expected > 0 && actual != expected)
            {
                string sizeMsg = "下载文件大小不一致（" + actual + " / " + expected + " 字节）。";
                if (_taskWindow != null && !_taskWindow.IsDisposed)
                {
                    _taskWindow.Append("\r\n" + sizeMsg + "\r\n");
                    _taskWindow.SetFinished(false, -1);
                }
                if (_downloadKind == "python")
                {
                    _downloadKind = null;
                    if (_dwgKbAutoFlow)
                    {
                        ScheduleDwgKbRetry("Python 安装包大小校验失败");
                    }
                    else
                    {
                        Balloon("下载 Python 失败", sizeMsg, ToolTipIcon.Warning);
                    }
                    return;
                }
                OnNodeDownloadFailed(sizeMsg);
                return;
            }

            if (_downloadKind == "portable")
            {
                AppLog.Write("portable Node.js downloaded: " + filePath);
                _downloadKind = null;
                _portableJob = new PortableInstallJob(filePath, Paths.PortableNodeDir);
                _portableJob.Start();
                return;
            }

            if (_downloadKind == "python")
            {
                AppLog.Write("python installer downloaded: " + filePath);
                _downloadKind = null;
                if (_taskWindow != null && !_taskWindow.IsDisposed)
                {
                    _taskWindow.Append("\r\n下载完成：" + filePath + "（" + FormatBytes(actual) + "）\r\n");
                }
                StartPythonInstall(filePath);
                return;
            }

            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.Append("\r\n下载完成：" + filePath + "（" + FormatBytes(actual) + "）\r\n");
                _taskWindow.SetStatus("正在安装 Node.js，请在 UAC 窗口中选择“是”…");
            }
            AppLog.Write("Node.js downloaded: " + filePath);
            StartNodeMsiInstall(filePath);
        }

        /// <summary>
        /// During bootstrap the first Node download failure falls back once to the MSI route, and a
        /// later failure schedules a bootstrap retry. Outside bootstrap the user is offered winget.
        /// </summary>
        private void OnNodeDownloadFailed(string error)
        {
            if (_bootstrapMode)
            {
                _downloadKind = null;
                if (!_msiFallbackTried)
                {
                    _msiFallbackTried = true;
                    AppLog.Write("auto-install: portable 路线失败，改用 MSI 安装 " + error);
                    InstallNodeFromMirror();
                    return;
                }
                ScheduleAutoInstallRetry();
                Balloon("自动安装 Node.js 失败", error + "\r\n\r\n将在稍后自动重试，也可在托盘菜单手动操作。", ToolTipIcon.Warning);
                return;
            }
            OfferWingetFallback(error);
        }

        private void OfferWingetFallback(string error)
        {
            DialogResult retry = MessageBox.Show(
                "从 npmmirror 下载 Node.js 失败：\r\n" + error + "\r\n\r\n是否改用 winget 安装 Node.js LTS？",
                "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (retry == DialogResult.Yes)
            {
                InstallNodeWithWinget();
            }
        }

        /// <summary>
        /// Without winget the Node download page is opened in the browser; otherwise the MSI
        /// details are cleared and winget installs the LTS package with the agreements accepted so
        /// it runs unattended.
        /// </summary>
        private void InstallNodeWithWinget()
        {
            string winget = ProcessRunner.Where("winget.exe");
            if (string.IsNullOrEmpty(winget))
            {
                OpenUrl("https://nodejs.org/zh-cn/download");
                return;
            }
            _nodeMsiLog = null;
            _nodeMsiPath = null;
            _nodeNeedsReboot = false;
            RunWingetTask(winget, "install --id OpenJS.NodeJS.LTS -e --accept-source-agreements --accept-package-agreements");
        }

        /// <summary>
        /// Installs Node from the downloaded MSI through an elevated msiexec. The server is stopped
        /// synchronously first and the earlier busy state is remembered for a later restart. /qn
        /// runs with no UI, /norestart avoids an automatic reboot, and /l*v writes a verbose log
        /// whose path is shown on failure.
        /// </summary>
        private void StartNodeMsiInstall(string msiPath)
        {
            if (!File.Exists(msiPath))
            {
                ShowError("安装 Node.js 失败", "安装包不存在：" + msiPath);
                return;
            }

            _restartAfterNodeInstall = IsServerBusy();
            StopServerForUpdate();

            string logFile = NewTaskLogFile("node-msi-task");
            string msiLog = NewMsiLogFile();
            _nodeMsiPath = msiPath;
            _nodeMsiLog = msiLog;

            LongTask task = new LongTask("安装 Node.js", logFile);
            task.AppendLine("安装包：" + msiPath);
            task.AppendLine("安装日志：" + msiLog);

            string arguments = "/i " + ProcessRunner.Quote(msiPath) + " /qn /norestart /l*v " + ProcessRunner.Quote(msiLog);
            string launchError;
            Process process = ProcessRunner.StartElevatedExecutable("msiexec.exe", arguments, out launchError);
            if (process == null)
            {
                task.Dispose();
                string message = string.IsNullOrEmpty(launchError) ? "无法启动安装程序。" : launchError;
                AppLog.Write("Node.js msiexec start failed: " + message);
                if (_taskWindow != null && !_taskWindow.IsDisposed)
                {
                    _taskWindow.Append("\r\n安装未执行：" + message + "\r\n");
                    _taskWindow.SetFinished(false, -1);
                }
                // A cancelled UAC prompt is not reported as an error; the window still shows that
                // the install did not run.
                if (message != "已取消管理员授权")
                {
                    ShowError("安装 Node.js 失败", message);
                }
                if (_restartAfterNodeInstall)
                {
                    _restartAfterNodeInstall = false;
                    _server.RestartAsync();
                }
                return;
            }

            _task = task;
            _taskAction = "node-msi";
            _restartAfterTask = false;
            _taskElevated = true;
            _showTaskWindow = true;
            // The elevated process is attached without an output log file; msiexec writes its own
            // log.
            task.AttachElevated(process, null);

            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.SetStatus("正在安装 Node.js，请稍候…");
            }
        }

        /// <summary>
        /// Human-readable size: under 1024 bytes as bytes, e.g. 1536 becomes "1.5 KB" and 31457280
        /// becomes "30.0 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Formats counts with Chinese units of ten thousand and one hundred million, e.g. 120000
        /// becomes "12万" and 250000000 becomes "2.5亿".
        /// </summary>
        private static string FormatCount(long value)
        {
            if (value >= 100000000L) return (value / 100000000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "亿";
            if (value >= 10000L) return (value / 10000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "万";
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares two version strings, false if either is empty. When both parse they are
        /// compared as versions; otherwise the trimmed strings are compared case-insensitively.
        /// </summary>
        private static bool VersionsEqual(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }
            Version a = VersionUtil.Parse(left);
            Version b = VersionUtil.Parse(right);
            if (a == null || b == null)
            {
                return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            return a == b;
        }

        private void PromptInstallServer()
        {
            DialogResult answer = MessageBox.Show(
                "尚未安装 @lisp MCP Server。\r\n\r\n是否现在通过 npm 下载并安装最新版？",
                "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            InstallServer();
        }

        /// <summary>
        /// Only the tracked process task and the download job count; the unzip job and the Python
        /// installer are tracked separately through _portableJob and _pythonInstalling.
        /// </summary>
        private bool TaskBusy()
        {
            return (_task != null && !_task.Finished) || (_downloadJob != null);
        }

        /// <summary>
        /// Runs npm to install the server package. restartAfter is also true for a first install,
        /// so success takes the RestartAsync branch rather than the AutoStartServer branch.
        /// </summary>
        private void InstallServer()
        {
            if (TaskBusy())
            {
                Balloon("请稍候", "已有下载/更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            ServerInfo info = ServerLocator.Resolve(_config, true);
            bool restart = !info.IsInstalled || IsServerBusy();
            RunNpmTask("安装 @lisp MCP Server", NpmRunner.InstallServerArgs(_config), "install", true, restart);
        }

        /// <summary>
        /// An upgrade uses the same npm arguments as install; without an installed package it falls
        /// through to InstallServer.
        /// </summary>
        private void UpgradeServer()
        {
            if (TaskBusy())
            {
                Balloon("请稍候", "已有下载/更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            ServerInfo info = ServerLocator.Resolve(_config, true);
            if (!info.IsInstalled)
            {
                InstallServer();
                return;
            }
            bool restart = IsServerBusy();
            RunNpmTask("升级 @lisp MCP Server", NpmRunner.InstallServerArgs(_config), "upgrade", true, restart);
        }

        /// <summary>
        /// Error counts as busy, so a crashed server is also stopped before and restarted after an
        /// update.
        /// </summary>
        private bool IsServerBusy()
        {
            return _server.State == ServerState.Running || _server.State == ServerState.Starting || _server.State == ServerState.Error;
        }

        /// <summary>
        /// Blocking stop with a wait cursor, muted so the stop balloon does not appear during
        /// updates.
        /// </summary>
        private void StopServerForUpdate()
        {
            if (!IsServerBusy())
            {
                return;
            }
            _suppressNotifications = true;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                _server.StopSync();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void CheckUpdate(bool silentCheck)
        {
            CheckUpdate(silentCheck, false);
        }

        /// <summary>
        /// Runs npm view for the package version with no window and no restart; the action name
        /// decides how the result is reported.
        /// </summary>
        private void CheckUpdate(bool silentCheck, bool autoUpgrade)
        {
            RunNpmTask("检查更新", NpmRunner.WithRegistry(_config, "view " + ServerLocator.PackageName + " version"), autoUpgrade ? "check-auto" : (silentCheck ? "check-silent" : "check"), false, false);
        }

        /// <summary>
        /// Periodic server update check when auto-upgrade is on: first 20 seconds after launch,
        /// then every AutoUpgradeHours (1 if not positive). The next time is set before checking so
        /// a failure waits for the next period.
        /// </summary>
        private void MaybeAutoUpgrade()
        {
            if (!_config.AutoUpgrade) return;
            if (TaskBusy()) return;
            DateTime now = DateTime.UtcNow;
            if (_nextUpdateCheckAt == DateTime.MinValue)
            {
                // first check shortly after startup
                if ((now - _createdAt).TotalSeconds < 20) return;
            }
            else if (now < _nextUpdateCheckAt)
            {
                return;
            }
            int hours = _config.AutoUpgradeHours > 0 ? _config.AutoUpgradeHours : 1;
            _nextUpdateCheckAt = now.AddHours(hours);
            AppLog.Write("auto-upgrade: 开始检查 @lisp/mcp 新版本");
            CheckUpdate(true, true);
        }

        /// <summary>
        /// Unattended upgrade with no window; the server is restarted afterwards only if it was
        /// busy.
        /// </summary>
        private void AutoUpgradeServer()
        {
            if (TaskBusy()) return;
            ServerInfo info = ServerLocator.Resolve(_config, true);
            if (!info.IsInstalled) return;
            bool restart = IsServerBusy();
            RunNpmTask("自动升级 @lisp MCP Server", NpmRunner.InstallServerArgs(_config), "upgrade-auto", false, restart);
        }

        /// <summary>
        /// Tries to replace the tray program after a server update. On failure any detail is logged
        /// and shown unless silent; on success the flag keeps the server running through exit, the
        /// timer stops and the tray exits so the update can take effect.
        /// </summary>
        private bool TryApplyTraySelfUpdate(ServerInfo info, bool startServerAfter)
        {
            string detail;
            if (!TraySelfUpdate.TryApplyUpdate(info, startServerAfter, out detail))
            {
                if (!string.IsNullOrEmpty(detail))
                {
                    AppLog.Write("tray-selfupdate: " + detail);
                    if (!_silent)
                    {
                        Balloon("托盘未能自动更新", detail + "\r\n可稍后手动重启托盘以应用新版本。", ToolTipIcon.Warning);
                    }
                }
                return false;
            }
            AppLog.Write("tray-selfupdate: " + detail);
            if (!_silent)
            {
                Balloon("托盘更新", "托盘程序已更新，正在重启以应用新版本…", ToolTipIcon.Info);
            }
            _restartForSelfUpdate = true;
            _uiTimer.Stop();
            ExitApplication();
            return true;
        }

        /// <summary>
        /// Installs Node with winget as the tracked task. The server is stopped only after the
        /// process object exists, so a launch failure leaves it running.
        /// </summary>
        private void RunWingetTask(string wingetPath, string arguments)
        {
            if (_task != null && !_task.Finished) return;

            string logFile = NewTaskLogFile("winget");
            LongTask task = new LongTask("安装 Node.js", logFile);
            Process process = ProcessRunner.Create(wingetPath, arguments, Encoding.UTF8, null,
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); },
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); });
            if (process == null)
            {
                task.Dispose();
                ShowError("安装 Node.js", "无法启动 winget。");
                return;
            }
            _restartAfterNodeInstall = IsServerBusy();
            StopServerForUpdate();
            _task = task;
            _taskAction = "node";
            _restartAfterTask = false;
            _taskElevated = false;
            _showTaskWindow = true;
            task.Attach(process);
            ShowTaskWindow("安装 Node.js", task);
        }

        /// <summary>
        /// Runs npm as the tracked task. Without Node or npm the silent checks only log and other
        /// actions prompt for Node. A hidden task drops the window reference, leaving any old
        /// window unattached; non-check hidden tasks announce themselves with a balloon.
        /// </summary>
        private void RunNpmTask(string title, string arguments, string action, bool showWindow, bool restartAfter)
        {
            if (TaskBusy())
            {
                Balloon("请稍候", "已有下载/更新任务正在进行。", ToolTipIcon.Info);
                return;
            }
            ServerInfo info = ServerLocator.Resolve(_config, true);
            if (string.IsNullOrEmpty(info.NodePath) && string.IsNullOrEmpty(info.NpmPath))
            {
                if (action == "check-silent" || action == "check-auto")
                {
                    AppLog.Write("定时检查更新失败：未检测到 Node.js/npm");
                    return;
                }
                PromptInstallNode();
                return;
            }

            string logFile = NewTaskLogFile("npm");
            LongTask task = new LongTask(title, logFile);
            // The argument list containing this flag gets an explanatory line in the task output.
            if (arguments != null && arguments.IndexOf("--ignore-scripts", StringComparison.Ordinal) >= 0)
            {
                task.AppendLine("提示：未检测到 .NET SDK（dotnet），已跳过 npm 安装脚本。edge-js 原生文件会在安装完成后自动补齐，不影响使用。");
            }
            Process process = NpmRunner.Create(_config, info, arguments,
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); },
                delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) task.AppendLine(e.Data); });
            if (process == null)
            {
                task.Dispose();
                // In bootstrap, a missing npm counts as a failed attempt before the error is
                // shown.
                if (_bootstrapMode)
                {
                    ScheduleAutoInstallRetry();
                }
                ShowError(title, "找不到可用的 npm，请检查 Node.js 安装。");
                return;
            }

            _task = task;
            _taskAction = action;
            _restartAfterTask = restartAfter;
            _taskElevated = false;
            _showTaskWindow = showWindow;
            if (!showWindow)
            {
                _taskWindow = null;
            }
            task.Attach(process);
            if (showWindow)
            {
                ShowTaskWindow(title, task);
            }
            else if (action != "check-silent" && action != "check-auto")
            {
                Balloon(title, "正在执行，请稍候…", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Repeats install, upgrade or check through UAC after a permission failure, asking first
        /// unless in bootstrap. Arguments are rebuilt from the action and the elevated process
        /// writes to a log file the task reads. A cancelled prompt during bootstrap ends the
        /// bootstrap.
        /// </summary>
        private void RetryElevated(string title, string action, bool restartAfter)
        {
            if (!_bootstrapMode)
            {
                DialogResult confirm = MessageBox.Show(
                    "当前用户没有写入全局 npm 目录的权限。\r\n\r\n是否以管理员身份重试？\r\n（会弹出 Windows UAC 授权窗口）",
                    "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }

            ServerInfo info = ServerLocator.Resolve(_config, true);
            string arguments = action == "upgrade" || action == "install"
                ? NpmRunner.InstallServerArgs(_config)
                : NpmRunner.WithRegistry(_config, "view " + ServerLocator.PackageName + " version");

            string commandLine = NpmRunner.BuildCommandLine(info, arguments);
            if (string.IsNullOrEmpty(commandLine))
            {
                ShowError(title, "找不到可用的 npm，请检查 Node.js 安装。");
                return;
            }

            string logFile = NewTaskLogFile("npm-elevated");
            LongTask task = new LongTask(title + "（管理员）", logFile);
            string launchError;
            Process process = ProcessRunner.StartElevated(commandLine, logFile, info.NodePath, out launchError);
            if (process == null)
            {
                task.Dispose();
                if (!string.IsNullOrEmpty(launchError) && launchError != "已取消管理员授权")
                {
                    ShowError(title, launchError);
                }
                else if (_bootstrapMode)
                {
                    AppLog.Write("auto-install: 用户取消了 UAC 授权，停止自动安装");
                    _autoInstallDone = true;
                    Balloon("自动安装已取消", "管理员授权被取消，未能完成 @lisp/mcp 安装。\r\n可在托盘菜单手动重试。", ToolTipIcon.Warning);
                }
                return;
            }

            _task = task;
            _taskAction = action;
            _restartAfterTask = restartAfter;
            _taskElevated = true;
            _showTaskWindow = true;
            task.AttachElevated(process, logFile);
            ShowTaskWindow(title + "（管理员）", task);
        }

        /// <summary>
        /// Drains output into the window, and once the process ends drains again so the last lines
        /// are not lost. Exit codes 0, 3010 and 1641 count as success, the latter two being the
        /// Windows Installer reboot codes. Task fields are copied and cleared before dispatch
        /// because the handlers may start a new task.
        /// </summary>
        private void PollTask()
        {
            LongTask task = _task;
            if (task == null) return;

            string chunk = task.Drain();
            if (!string.IsNullOrEmpty(chunk) && _taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.Append(chunk);
            }

            if (!task.Poll()) return;

            chunk = task.Drain();
            if (!string.IsNullOrEmpty(chunk) && _taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.Append(chunk);
            }

            int exitCode = task.ExitCode;
            string output = task.Output;
            string action = _taskAction;
            bool restartAfter = _restartAfterTask;
            bool elevated = _taskElevated;
            bool showWindow = _showTaskWindow;

            bool success = exitCode == 0 || exitCode == 3010 || exitCode == 1641;
            _nodeNeedsReboot = action == "node-msi" && (exitCode == 3010 || exitCode == 1641);
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                _taskWindow.SetFinished(success, exitCode);
            }
            _task = null;
            _taskAction = null;
            // The finished window stays open with its status; the reference is dropped so the next
            // task gets a new window.
            _taskWindow = null;
            task.Dispose();

            if (success)
            {
                HandleTaskSuccess(action, output, restartAfter, showWindow);
            }
            else
            {
                HandleTaskFailure(action, output, elevated, showWindow, restartAfter, exitCode);
            }
        }

        /// <summary>
        /// Handles a successful task by action. Pip actions refresh Python info, reset the
        /// knowledge-base retry state and may start the service; server actions refresh the
        /// locator, then handle checks, automatic upgrades, manual installs and Node installs in
        /// turn.
        /// </summary>
        private void HandleTaskSuccess(string action, string output, bool restartAfter, bool showWindow)
        {
            if (action != null && (action.StartsWith("dwgkb-install", StringComparison.Ordinal) || action.StartsWith("dwgkb-upgrade", StringComparison.Ordinal)))
            {
                bool autoRun = action.EndsWith("-auto", StringComparison.Ordinal);
                bool upgrade = action.StartsWith("dwgkb-upgrade", StringComparison.Ordinal);
                PythonLocator.Invalidate();
                PythonInfo info = PythonLocator.Resolve(_config, true);
                lock (_dwgKbLock) { _dwgKbPython = info; }
                _dwgKbTaskFailures = 0;
                _dwgKbTaskRetryAt = DateTime.MinValue;
                _dwgKbStopRetries = 0;
                _dwgKbAutoFlow = false;
                bool restartDwgKb = _dwgKbRestartAfterUpgrade;
                bool startAfterInstall = _dwgKbAutoStartAfterInstall;
                _dwgKbRestartAfterUpgrade = false;
                _dwgKbAutoStartAfterInstall = false;
                if (autoRun)
                {
                    AppLog.Write("dwg-kb auto: " + (upgrade ? "升级" : "安装") + "完成 " + (info.HasPackage ? info.PackageVersion : "?"));
                }
                else
                {
                    Balloon(upgrade ? "知识库已升级" : "知识库已安装", (info.HasPackage ? ("elvarix-dwg-kb " + info.PackageVersion) : "安装完成") + "。\r\n本地启动：elvarix-dwg-kb serve（或在「设置知识库地址」里指向已有的知识库服务）。", ToolTipIcon.Info);
                }
                // The service starts if it was stopped for this upgrade, if an automatic install
                // asked for it with auto-start on, or after a manual run with auto-start on and a
                // local URL.
                if (restartDwgKb || (startAfterInstall && _config.DwgKbAutoStart) || (!autoRun && _config.DwgKbAutoStart && DwgKbServer.IsLocalUrl(_config.DwgKbUrl)))
                {
                    StartDwgKbService(autoRun);
                }
                UpdateDwgKbUi();
                RefreshDwgKbStatus(true);
                return;
            }

            ServerLocator.Invalidate();
            ServerInfo serverInfo = ServerLocator.Resolve(_config, true);
            if (action == "install" || action == "upgrade" || action == "upgrade-auto")
            {
                _installStopRetries = 0;
                // After any install or upgrade the native bridge files are repaired and the result
                // is logged.
                AppLog.Write("edge-js: " + EdgeNativeSupport.Repair(serverInfo));
            }

            if (action == "check" || action == "check-silent" || action == "check-auto")
            {
                bool auto = action == "check-auto";
                // The version is extracted from npm output and stored even when null, which clears
                // the upgrade offer.
                string latest = VersionUtil.Extract(output);
                _latestVersion = latest;
                if (latest == null)
                {
                    // A check with a window leaves the output visible, so no extra balloon is
                    // shown when parsing fails.
                    if (showWindow)
                    {
                        return;
                    }
                    if (!auto)
                    {
                        Balloon("检查更新", "无法解析 npm 返回的版本号。", ToolTipIcon.Warning);
                    }
                    else
                    {
                        AppLog.Write("auto-upgrade: 无法解析 npm 返回的版本号");
                    }
                    return;
                }
                AppLog.Write("latest version: " + latest);

                if (!serverInfo.IsInstalled)
                {
                    if (!_silent && !auto)
                    {
                        Balloon("尚未安装", "@lisp MCP Server v" + latest + " 可用。右键托盘图标 → “下载并安装 @lisp MCP Server”。", ToolTipIcon.Info);
                    }
                    UpdateUi();
                    return;
                }

                if (VersionUtil.IsNewer(latest, serverInfo.Version))
                {
                    if (auto)
                    {
                        AppLog.Write("auto-upgrade: 发现新版本 " + latest + "（当前 " + serverInfo.VersionText + "），开始自动升级");
                        if (!_silent)
                        {
                            Balloon("正在自动升级", "@lisp MCP Server v" + latest + " 已发布（当前 " + serverInfo.VersionText + "），正在后台升级。", ToolTipIcon.Info);
                        }
                        AutoUpgradeServer();
                    }
                    else
                    {
                        Balloon("发现新版本", "@lisp MCP Server v" + latest + " 可用（当前 " + serverInfo.VersionText + "）。右键托盘图标 → 升级到最新版。", ToolTipIcon.Info);
                    }
                }
                else if (!string.IsNullOrEmpty(serverInfo.Version) && action == "check")
                {
                    Balloon("已是最新版本", "当前版本 " + serverInfo.VersionText + "。", ToolTipIcon.Info);
                }
                UpdateUi();
                return;
            }

            if (action == "upgrade-auto")
            {
                if (!string.IsNullOrEmpty(serverInfo.Version))
                {
                    _latestVersion = serverInfo.Version;
                }
                AppLog.Write("auto-upgrade: 已升级到 " + serverInfo.VersionText);
                if (!_silent)
                {
                    Balloon("自动升级完成", "已升级到 " + serverInfo.VersionText + "。", ToolTipIcon.Info);
                }
                ServerLocator.Invalidate();
                // A successful self-update exits the tray, so nothing below runs in that case.
                if (TryApplyTraySelfUpdate(serverInfo, restartAfter))
                {
                    return;
                }
                if (restartAfter) _server.RestartAsync();
                UpdateUi();
                return;
            }

            if (action == "install" || action == "upgrade")
            {
                if (!string.IsNullOrEmpty(serverInfo.Version))
                {
                    _latestVersion = serverInfo.Version;
                }
                Balloon("安装完成", (action == "install" ? "已安装 " : "已升级到 ") + serverInfo.VersionText + "。", ToolTipIcon.Info);
                // AutoStartServer is included so the updated tray also brings the server up when
                // configured to.
                if (TryApplyTraySelfUpdate(serverInfo, restartAfter || _config.AutoStartServer))
                {
                    return;
                }
                if (restartAfter)
                {
                    _server.RestartAsync();
                }
                else if (_config.AutoStartServer)
                {
                    try { _server.Start(); }
                    catch (Exception ex) { AppLog.Write("安装后启动失败: " + ex.Message); }
                }
                ServerLocator.Invalidate();
                // A successful install also completes the bootstrap and clears its failure count.
                _autoInstallDone = true;
                _autoInstallFailures = 0;
                _bootstrapMode = false;
                UpdateUi();
                return;
            }

            if (action == "node" || action == "node-msi")
            {
                ServerLocator.Invalidate();
                ServerInfo extInfo = ServerLocator.Resolve(_config, true);
                bool mustRestart = _restartAfterNodeInstall;
                _restartAfterNodeInstall = false;

                string nodeMessage;
                if (_nodeNeedsReboot)
                {
                    nodeMessage = "安装完成，需要重启电脑后生效。";
                }
                else if (string.IsNullOrEmpty(extInfo.NodePath))
                {
                    nodeMessage = "安装完成，但暂未检测到 Node.js。请重启托盘或检查 NodePath 配置。";
                }
                else
                {
                    nodeMessage = "已检测到 Node.js：" + extInfo.NodePath;
                }

                Balloon("Node.js 安装完成", nodeMessage, ToolTipIcon.Info);

                // After a Node install the server is restarted if it was stopped for it, started
                // if installed and auto-start is on, or the package install follows, automatically
                // in bootstrap and by prompt otherwise.
                if (mustRestart && !string.IsNullOrEmpty(extInfo.NodePath))
                {
                    _server.RestartAsync();
                }
                else if (!string.IsNullOrEmpty(extInfo.NodePath) && extInfo.IsInstalled && _config.AutoStartServer)
                {
                    try { _server.Start(); }
                    catch (Exception ex) { AppLog.Write(ex.Message); }
                }
                else if (!string.IsNullOrEmpty(extInfo.NodePath) && !extInfo.IsInstalled)
                {
                    if (_bootstrapMode)
                    {
                        InstallServer();
                    }
                    else
                    {
                        PromptInstallServer();
                    }
                }
                UpdateUi();
            }
        }

        /// <summary>
        /// Handles a failed task by action, logging the last 2000 characters of output. Pip
        /// failures get one locked-file retry, otherwise a network hint or a scheduled retry. npm
        /// failures try a locked-file retry, then MSI details, elevation, silent logging, a
        /// missing-SDK explanation and a generic error.
        /// </summary>
        private void HandleTaskFailure(string action, string output, bool elevated, bool showWindow, bool restartAfter, int exitCode)
        {
            string text = output ?? "";
            AppLog.Write("task failed action=" + action + " exitCode=" + exitCode + " output=" + Tail(text, 2000));

            if (action != null && (action.StartsWith("dwgkb-install", StringComparison.Ordinal) || action.StartsWith("dwgkb-upgrade", StringComparison.Ordinal)))
            {
                bool autoRun = action.EndsWith("-auto", StringComparison.Ordinal);
                bool upgrade = action.StartsWith("dwgkb-upgrade", StringComparison.Ordinal);
                // One locked-file retry: the tray-run service is stopped if possible and the same
                // action re-runs; the restart flag ensures the service comes back afterwards.
                if (_dwgKbStopRetries < 1 && LooksLikeFileLock(text))
                {
                    _dwgKbStopRetries++;
                    string stopError = null;
                    if (DwgKbServer.IsRunning() && DwgKbServer.Stop(out stopError))
                    {
                        _dwgKbRestartAfterUpgrade = true;
                        AppLog.Write("dwg-kb: 替换文件被占用，停止知识库后重试");
                    }
                    else
                    {
                        AppLog.Write("dwg-kb: 替换文件被占用，停止知识库未成功（继续重试）: " + (stopError ?? "服务未运行"));
                    }
                    PythonInfo python = PythonLocator.Resolve(_config, false);
                    lock (_dwgKbLock) { _dwgKbPython = python; }
                    RunPipTask(python, upgrade ? "升级知识库（PyPI）" : "安装知识库（PyPI）", action, !autoRun);
                    return;
                }
                // Restores the service that was stopped for this upgrade before giving up.
                if (autoRun && _dwgKbRestartAfterUpgrade)
                {
                    _dwgKbRestartAfterUpgrade = false;
                    StartDwgKbService(true);
                }
                // Keywords in pip output pick a network hint; anything else points to the task
                // window and pip logs.
                string tips = text.IndexOf("Could not find a version", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               text.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               text.IndexOf("ProxyError", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               text.IndexOf("Connection", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "看起来是网络问题。可换用国内镜像重试：\r\n  python -m pip install --upgrade elvarix-dwg-kb -i https://pypi.tuna.tsinghua.edu.cn/simple"
                    : "详细输出见任务窗口或 logs 目录下的 pip-*.log。";
                if (autoRun)
                {
                    ScheduleDwgKbRetry("pip 退出码 " + exitCode + "（" + (upgrade ? "升级" : "安装") + "知识库）");
                }
                else
                {
                    ShowError(upgrade ? "升级知识库失败" : "安装知识库失败", "pip 退出码 " + exitCode + "\r\n\r\n" + tips);
                    Balloon("知识库安装失败", "pip 退出码 " + exitCode, ToolTipIcon.Warning);
                }
                return;
            }

            // One locked-file retry for npm: the server is stopped if busy and the same action
            // re-runs, restarting afterwards only if it had been busy.
            if (_installStopRetries < 1 && LooksLikeFileLock(text))
            {
                if (action == "install" || action == "upgrade" || action == "upgrade-auto")
                {
                    _installStopRetries++;
                    bool wasBusy = IsServerBusy();
                    if (wasBusy)
                    {
                        StopServerForUpdate();
                    }
                    AppLog.Write("upgrade: 替换文件被占用，停止服务后重试安装");
                    RunNpmTask(action == "upgrade-auto" ? "自动升级 @lisp MCP Server" : "升级 @lisp MCP Server", NpmRunner.InstallServerArgs(_config), action, showWindow, wasBusy);
                    return;
                }
            }

            if (action == "node-msi")
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("msiexec 退出码：" + exitCode);
                if (!string.IsNullOrEmpty(_nodeMsiLog))
                {
                    msg.AppendLine("安装日志：" + _nodeMsiLog);
                }
                if (!string.IsNullOrEmpty(_nodeMsiPath))
                {
                    msg.AppendLine("安装包：" + _nodeMsiPath);
                }
                msg.AppendLine();
                msg.AppendLine("可尝试手动以管理员身份运行安装包，或改用 winget 安装。");
                if (_bootstrapMode)
                {
                    ScheduleAutoInstallRetry();
                    Balloon("自动安装 Node.js 失败", "msiexec 退出码：" + exitCode + "\r\n\r\n将在稍后自动重试。", ToolTipIcon.Warning);
                }
                else
                {
                    ShowError("安装 Node.js 失败", msg.ToString().Trim());
                }
                if (_restartAfterNodeInstall)
                {
                    _restartAfterNodeInstall = false;
                    _server.RestartAsync();
                }
                return;
            }

            // Permission keywords lead to an elevated retry, but only for a non-elevated install,
            // upgrade or check.
            bool permissionIssue = text.IndexOf("EPERM", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("EACCES", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("permission denied", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0;
            if (permissionIssue && !elevated)
            {
                if (action == "install" || action == "upgrade" || action == "check")
                {
                    RetryElevated(action == "upgrade" ? "升级 @lisp MCP Server" : "安装 @lisp MCP Server", action, restartAfter);
                    return;
                }
            }

            // Silent and periodic check failures are only logged; the periodic schedule retries on
            // its own.
            if (action == "check-silent")
            {
                AppLog.Write("启动时检查更新失败（已静默）");
                return;
            }

            if (action == "check-auto")
            {
                AppLog.Write("auto-upgrade: 检查更新失败，将在下一次定时检查时重试");
                return;
            }

            if (action == "upgrade-auto")
            {
                AppLog.Write("auto-upgrade: 升级失败 exitCode=" + exitCode + " output=" + Tail(text, 2000));
                if (!_silent)
                {
                    Balloon("自动升级失败", LastLines(text, 3) + "\r\n\r\n将在下一次定时检查时重试。", ToolTipIcon.Warning);
                }
                // The server is restarted if it was busy when the upgrade began.
                if (restartAfter) _server.RestartAsync();
                return;
            }

            // Matches a failed SDK build call from the install script, either a direct spawn error
            // or a missing file reported from the script path.
            bool missingDotnet = text.IndexOf("spawn dotnet", StringComparison.OrdinalIgnoreCase) >= 0
                || (text.IndexOf("tools/install.js", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("ENOENT", StringComparison.OrdinalIgnoreCase) >= 0);
            if (missingDotnet && !_bootstrapMode && !elevated)
            {
                if (action == "install" || action == "upgrade")
                {
                    AppLog.Write("安装失败：edge-js 安装脚本找不到 dotnet（--ignore-scripts 兜底未生效）");
                    ShowError(
                        "安装失败：缺少 .NET SDK",
                        "edge-js 的 npm 安装脚本会调用 dotnet 构建 CoreCLR bootstrap，本机没有 .NET SDK 时报 spawn dotnet ENOENT。\r\n\r\n请关闭托盘后在命令行执行：\r\n  npm install -g @elvarix/mcp --ignore-scripts\r\n\r\n" + LastLines(text, 6));
                    if (restartAfter) _server.RestartAsync();
                    return;
                }
            }

            string summary = LastLines(text, 12);
            // In bootstrap a generic failure counts toward the retry limit and restarts a server
            // stopped for a Node install.
            if (_bootstrapMode)
            {
                ScheduleAutoInstallRetry();
                Balloon("自动安装未成功", LastLines(text, 3) + "\r\n\r\n将在稍后自动重试，也可在托盘菜单手动操作。", ToolTipIcon.Warning);
                if (_restartAfterNodeInstall)
                {
                    _restartAfterNodeInstall = false;
                    _server.RestartAsync();
                }
                return;
            }

            ShowError("操作失败", string.IsNullOrEmpty(summary) ? "命令执行失败，请查看日志。" : summary);
            if (action == "node" && _restartAfterNodeInstall)
            {
                _restartAfterNodeInstall = false;
                _server.RestartAsync();
            }
        }

        /// <summary>
        /// Detects locked-file errors in npm or pip output, including Chinese system messages.
        /// EPERM alone does not match; it must appear with unlink or rename, so a plain EPERM falls
        /// through to the elevation path in HandleTaskFailure.
        /// </summary>
        private static bool LooksLikeFileLock(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return
                text.IndexOf("EBUSY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("resource busy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("WinError 32", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("PermissionError", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("另一个程序正在使用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("正在使用此文件", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("文件被占用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (text.IndexOf("EPERM", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 (text.IndexOf("unlink", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  text.IndexOf("rename", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Keeps the last maxLength characters, e.g. a 5000-character output with 2000 keeps
        /// characters 3000 to 4999.
        /// </summary>
        private static string Tail(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length <= maxLength) return text;
            return text.Substring(text.Length - maxLength);
        }

        /// <summary>
        /// Returns the last count non-empty lines; splitting on both CR and LF with empty entries
        /// removed drops blank lines, e.g. "a\r\n\r\nb\r\nc" with count 2 gives "b" and "c".
        /// </summary>
        private static string LastLines(string text, int count)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int start = Math.Max(0, lines.Length - count);
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < lines.Length; i++)
            {
                sb.AppendLine(lines[i]);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Log name is the prefix plus a local timestamp to the second, in the log directory, which
        /// is created if needed.
        /// </summary>
        private string NewTaskLogFile(string prefix)
        {
            Directory.CreateDirectory(Paths.LogDir);
            return Path.Combine(Paths.LogDir, prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        }

        private string NewMsiLogFile()
        {
            Directory.CreateDirectory(Paths.LogDir);
            return Path.Combine(Paths.LogDir, "node-msi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        }

        /// <summary>
        /// Replaces any previous window with a new one for the task and immediately appends output
        /// buffered before the window existed.
        /// </summary>
        private void ShowTaskWindow(string title, LongTask task)
        {
            if (_taskWindow != null && !_taskWindow.IsDisposed)
            {
                try { _taskWindow.Close(); } catch { }
            }
            OutputForm window = new OutputForm(title, "", true);
            window.FormClosed += (a, b) =>
            {
                if (object.ReferenceEquals(_taskWindow, window))
                {
                    _taskWindow = null;
                }
            };
            _taskWindow = window;
            window.Show();
            string chunk = task.Drain();
            if (!string.IsNullOrEmpty(chunk)) window.Append(chunk);
        }

        private void ToggleTrayAutostart()
        {
            try
            {
                bool next = !AutostartHelper.IsEnabled();
                AutostartHelper.SetEnabled(next);
                Balloon("开机自启", next ? "托盘已加入 Windows 启动项。" : "托盘已从 Windows 启动项移除。", ToolTipIcon.Info);
                UpdateUi();
            }
            catch (Exception ex)
            {
                ShowError("设置开机自启失败", ex.Message);
            }
        }

        /// <summary>
        /// Affects the next launch and the MaybeRestartServer watchdog, which is gated on this
        /// setting.
        /// </summary>
        private void ToggleServerAutostart()
        {
            _config.AutoStartServer = !_config.AutoStartServer;
            _config.Save();
            UpdateUi();
        }

        /// <summary>
        /// Turning auto-install on resets all bootstrap state and the persisted counters, so the
        /// next tick starts the bootstrap; turning it off marks the bootstrap done so nothing runs.
        /// </summary>
        private void ToggleAutoInstall()
        {
            _config.AutoInstall = !_config.AutoInstall;
            _config.Save();
            if (_config.AutoInstall)
            {
                _autoInstallDone = false;
                _autoStartAttempted = false;
                _portableNodeAttempted = false;
                _msiFallbackTried = false;
                _autoInstallFailures = 0;
                _autoInstallRetryAt = DateTime.MinValue;
                SaveBootstrapState();
            }
            else
            {
                _autoInstallDone = true;
                _portableNodeAttempted = true;
            }
            UpdateUi();
            Balloon("自动补齐运行环境", _config.AutoInstall ? "开启：缺少 Node.js 或 @lisp/mcp 时会自动下载安装。" : "关闭：缺少依赖时只提示，需要手动从菜单安装。", ToolTipIcon.Info);
        }

        private void ToggleAutoUpgrade()
        {
            _config.AutoUpgrade = !_config.AutoUpgrade;
            _config.Save();
            _nextUpdateCheckAt = DateTime.MinValue;
            // Turning auto-upgrade on suppresses the startup one-shot; turning it off re-arms it,
            // so one silent check runs on the next tick because the 20-second delay has passed.
            _startupUpdateChecked = _config.AutoUpgrade;
            UpdateUi();
            int hours = _config.AutoUpgradeHours > 0 ? _config.AutoUpgradeHours : 1;
            Balloon("定时自动检查并升级", _config.AutoUpgrade
                ? "开启：每 " + hours + " 小时检查一次 @lisp/mcp 新版本，发现后自动升级。"
                : "关闭：不再自动检查/升级，可在“更新与安装”里手动操作。", ToolTipIcon.Info);
        }

        /// <summary>
        /// An empty registry means the npm default; any value counts as the mirror being on.
        /// </summary>
        private void ToggleMirror()
        {
            if (string.IsNullOrEmpty(_config.NpmRegistry))
            {
                _config.NpmRegistry = "https://registry.npmmirror.com";
            }
            else
            {
                _config.NpmRegistry = "";
            }
            _config.Save();
            UpdateUi();
            Balloon("npm 源", string.IsNullOrEmpty(_config.NpmRegistry) ? "已恢复使用 npm 默认源。" : ("已切换到 npmmirror 镜像：" + _config.NpmRegistry), ToolTipIcon.Info);
        }

        /// <summary>
        /// Reloads configuration from disk. If the port changed while the server was busy it is
        /// stopped on the old port before the copy and started on the new one afterwards. Update,
        /// knowledge-base and auto-start schedules are reset so automation re-evaluates with the
        /// new values.
        /// </summary>
        private void ReloadConfig()
        {
            TrayConfig reloaded = TrayConfig.Load();
            bool serverPortChanged = reloaded.Port != _config.Port;
            bool serverBusy = IsServerBusy();

            if (serverPortChanged && serverBusy)
            {
                _suppressNotifications = true;
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    _server.StopSync();
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            _config.CopyFrom(reloaded);
            _activePort = _config.Port;
            ServerLocator.Invalidate();
            _health.SetPort(_config.Port);
            _nextUpdateCheckAt = DateTime.MinValue;
            _startupUpdateChecked = _config.AutoUpgrade;
            _nextDwgKbCheckAt = DateTime.MinValue;
            _dwgKbTaskRetryAt = DateTime.MinValue;
            _dwgKbAutoStartAttempted = false;

            if (serverPortChanged && serverBusy)
            {
                try { _server.Start(); }
                catch (Exception ex)
                {
                    AppLog.Write("端口变更后重启服务失败: " + ex.Message);
                    Balloon("重启服务失败", ex.Message, ToolTipIcon.Error);
                }
            }
            UpdateUi();
            Balloon("配置已重新加载", "端口：" + _config.Port + (serverPortChanged && serverBusy ? "（服务已重启）" : ""), ToolTipIcon.Info);
        }

        /// <summary>
        /// Builds a plain-text report of tray, configuration, Node, package, service and health
        /// state and shows it in a non-modal window.
        /// </summary>
        private void ShowDiagnostics()
        {
            ServerInfo info = ServerLocator.Resolve(_config, true);
            HealthSnapshot health = _health.Snapshot;
            bool winInstalled;
            bool winRunning;
            ServiceHelper.Query(out winInstalled, out winRunning, true);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@lisp MCP 托盘 诊断信息");
            sb.AppendLine("托盘版本     : v" + Program.AppVersion);
            sb.AppendLine("托盘路径     : " + Application.ExecutablePath);
            sb.AppendLine("生成时间     : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("操作系统     : " + Environment.OSVersion.VersionString);
            sb.AppendLine("64 位进程    : " + (Environment.Is64BitProcess ? "是" : "否"));
            sb.AppendLine();
            sb.AppendLine("配置文件     : " + Paths.TrayConfigPath);
            sb.AppendLine("端口         : " + _config.Port);
            sb.AppendLine("托盘自启     : " + (AutostartHelper.IsEnabled() ? "已启用" : "未启用"));
            sb.AppendLine("启动时启服务 : " + (_config.AutoStartServer ? "是" : "否"));
            sb.AppendLine("自动补齐环境 : " + (_config.AutoInstall ? "开" : "关") + BootstrapStateText());
            sb.AppendLine("自动升级     : " + (_config.AutoUpgrade ? "每 " + (_config.AutoUpgradeHours > 0 ? _config.AutoUpgradeHours : 1) + " 小时检查并升级" : "关"));
            sb.AppendLine("npm 源       : " + (string.IsNullOrEmpty(_config.NpmRegistry) ? "默认" : _config.NpmRegistry));
            sb.AppendLine("知识库地址   : " + _config.DwgKbUrl);
            sb.AppendLine("知识库自动   : " + (_config.DwgKbAutoStart ? "随托盘启动" : "手动启动") + " / " + (_config.DwgKbAutoUpgrade ? "自动升级" : "不自动升级"));
            PythonInfo dwgPython = PythonLocator.Resolve(_config, false);
            sb.AppendLine("知识库环境   : " + (dwgPython == null ? "检测中" : dwgPython.RuntimeText));
            sb.AppendLine("知识库最新版 : " + (string.IsNullOrEmpty(_dwgKbLatestVersion) ? "未检查" : ("v" + _dwgKbLatestVersion)));
            sb.AppendLine();
            sb.AppendLine("Node.js      : " + (string.IsNullOrEmpty(info.NodePath) ? "未检测到" : info.NodePath));
            if (Directory.Exists(Paths.PortableNodeDir))
            {
                sb.AppendLine("portable 目录: " + Paths.PortableNodeDir);
            }
            sb.AppendLine("npm          : " + (string.IsNullOrEmpty(info.NpmPath) ? "未检测到" : info.NpmPath));
            sb.AppendLine("npm-cli.js   : " + (string.IsNullOrEmpty(info.NpmCliPath) ? "未检测到" : info.NpmCliPath));
            sb.AppendLine("@lisp/mcp    : " + (info.IsInstalled ? info.ScriptPath : "未安装"));
            sb.AppendLine("服务版本     : " + info.VersionText);
            sb.AppendLine("最新版本     : " + (string.IsNullOrEmpty(_latestVersion) ? "未检查" : ("v" + _latestVersion)));
            sb.AppendLine();
            sb.AppendLine("托盘服务状态 : " + StateText(_server.State));
            sb.AppendLine("Windows 服务 : " + (winInstalled ? (winRunning ? "已安装 / 运行中" : "已安装 / 已停止") : "未安装"));
            if (health != null)
            {
                sb.AppendLine("健康检查     : " + (health.Ok ? "正常" : "失败（" + health.Error + "）"));
                sb.AppendLine("CAD 状态     : " + (health.Ok ? health.CadSummary() : "未知"));
                if (health.Ok)
                {
                    sb.AppendLine("已运行       : " + FormatUptime(health.UptimeSeconds));
                    sb.AppendLine("工具数量     : " + health.ToolCount);
                }
            }
            sb.AppendLine();
            sb.AppendLine("日志目录     : " + Paths.LogDir);
            sb.AppendLine("托盘日志     : " + Paths.TrayLogPath);
            if (!string.IsNullOrEmpty(_server.LastError))
            {
                sb.AppendLine();
                sb.AppendLine("最近错误     : " + _server.LastError);
            }

            OutputForm window = new OutputForm("环境诊断", sb.ToString(), false);
            window.Show();
        }

        /// <summary>
        /// Bootstrap suffix chosen in order: done, retries exhausted, in progress, waiting in
        /// backoff (shown as local time), otherwise empty.
        /// </summary>
        private string BootstrapStateText()
        {
            if (_autoInstallDone) return "（环境已就绪）";
            if (_autoInstallFailures >= AutoInstallMaxFailures) return "（已重试 " + _autoInstallFailures + " 次，停止自动重试）";
            if (_bootstrapMode) return "（进行中…）";
            if (DateTime.UtcNow < _autoInstallRetryAt) return "（退避至 " + _autoInstallRetryAt.ToLocalTime().ToString("HH:mm:ss") + "）";
            return "";
        }

        /// <summary>
        /// Formats uptime, e.g. 3725 seconds becomes "1 小时 2 分" and 125 seconds "2 分 5 秒"; hours
        /// use the floor of the total, so 90000 seconds gives 25 hours. Zero or negative reads as
        /// unknown.
        /// </summary>
        private static string FormatUptime(double seconds)
        {
            if (seconds <= 0) return "未知";
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} 小时 {1:0} 分", Math.Floor(ts.TotalHours), ts.Minutes);
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} 分 {1:0} 秒", ts.Minutes, ts.Seconds);
        }

        private void ShowAbout()
        {
            ServerInfo info = ServerLocator.Resolve(_config, false);
            MessageBox.Show(
                "@lisp MCP Server 托盘管理工具\r\n版本 v" + Program.AppVersion + "\r\n\r\n服务版本：" + info.VersionText + "\r\n端口：" + _config.Port + "\r\n\r\n双击托盘图标打开 " + AgentChatUrl + "；\r\n右键菜单可启动/停止服务、\r\n检查更新、升级、安装以及设置开机自启。\r\n托盘随 @lisp/mcp 自动升级（默认每小时检查一次）；\r\n知识库（elvarix-dwg-kb）同样自动安装、自动升级、异常自愈。\r\n\r\n项目主页：https://code-host.example/mcp-tray",
                "关于 @lisp MCP 托盘", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Opens the newest server log, or the log directory when none exists.
        /// </summary>
        private void OpenServerLog()
        {
            try
            {
                string file = FindLatestServerLog();
                if (!string.IsNullOrEmpty(file))
                {
                    OpenPath(file);
                }
                else
                {
                    OpenPath(Paths.LogDir);
                }
            }
            catch (Exception ex)
            {
                ShowError("打开日志失败", ex.Message);
            }
        }

        /// <summary>
        /// Returns the last server log name in ordinal order, which is the newest only if the names
        /// embed a sortable timestamp; errors return null.
        /// </summary>
        private static string FindLatestServerLog()
        {
            try
            {
                if (!Directory.Exists(Paths.LogDir)) return null;
                string[] files = Directory.GetFiles(Paths.LogDir, "server-*.log");
                if (files.Length == 0) return null;
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                return files[files.Length - 1];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shell execution hands the URL to the default browser; failures show a warning dialog.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = url;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开链接：" + ex.Message, "@lisp MCP 托盘", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens directories in Explorer and files with their associated program; a path that
        /// exists as neither is ignored.
        /// </summary>
        private static void OpenPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (Directory.Exists(path))
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "explorer.exe";
                    psi.Arguments = ProcessRunner.Quote(path);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                else if (File.Exists(path))
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = path;
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开：" + ex.Message, "@lisp MCP 托盘", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Four-second balloon; failures are swallowed.
        /// </summary>
        private void Balloon(string title, string text, ToolTipIcon icon)
        {
            try { _tray.ShowBalloonTip(4000, title, text, icon); }
            catch { }
        }

        /// <summary>
        /// Logs before showing the modal error dialog.
        /// </summary>
        private void ShowError(string title, string message)
        {
            AppLog.Write(title + ": " + message);
            MessageBox.Show(message, "@lisp MCP 托盘 - " + title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Exits the tray after confirming if a task is running, which keeps going after exit. The
        /// server is stopped only when configured to and not exiting for a self-update. Resources
        /// are disposed and ExitThread ends the message loop.
        /// </summary>
        private void ExitApplication()
        {
            if (TaskBusy())
            {
                DialogResult confirm = MessageBox.Show(
                    "正在下载/更新，退出托盘不会中断该操作。\r\n\r\n确定要退出吗？",
                    "@lisp MCP 托盘", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }

            if (_config.StopServerOnExit && !_restartForSelfUpdate)
            {
                _server.StopSync();
            }

            _uiTimer.Stop();
            _tray.Visible = false;
            _tray.Dispose();
            _health.Dispose();
            _server.Dispose();
            if (_currentIcon != null)
            {
                try { _currentIcon.Dispose(); } catch { }
                _currentIcon = null;
            }
            if (_task != null)
            {
                try { _task.Dispose(); } catch { }
                _task = null;
            }
            if (_downloadJob != null)
            {
                try { _downloadJob.Dispose(); } catch { }
                _downloadJob = null;
            }
            ExitThread();
        }

        /// <summary>
        /// Disposes each resource in its own try block because ExitApplication may already have
        /// disposed some of them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _tray.Visible = false; } catch { }
                try { _tray.Dispose(); } catch { }
                try { _health.Dispose(); } catch { }
                try { _server.Dispose(); } catch { }
                try { _uiTimer.Dispose(); } catch { }
                try { _menu.Dispose(); } catch { }
                if (_downloadJob != null)
                {
                    try { _downloadJob.Dispose(); } catch { }
                    _downloadJob = null;
                }
                if (_currentIcon != null)
                {
                    try { _currentIcon.Dispose(); } catch { }
                }
            }
            base.Dispose(disposing);
        }
    }
}
