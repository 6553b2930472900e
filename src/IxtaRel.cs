/*
 * Main entry point of the plugin. It wires up the Dalamud services, loads the settings, builds the
 * player manager, marker services, overlay renderers and seven windows, then drives them from the
 * framework tick and the UI draw callback. Territory, login and logout events decide which windows
 * open or close, and a territory change also drops temporary lines and resets per-zone trackers. A
 * settings change only marks the config dirty; the framework tick writes it on a background task
 * once two seconds pass with no further change, and temporary lines are left out of what is
 * written. Disposal unhooks every event, disposes components one at a time, waits for any pending
 * background write, saves once more and shuts down the service layer last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalamud.Configuration;
using Dalamud.Game;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.Command;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Newtonsoft.Json;
using OmenTools;
using OmenTools.OmenService;
using OmenTools.OmenService.ZoneIndicator;
using OmenTools.Interop.Game.AddonEvent;
using OmenTools.Interop.Game;
using OmenTools.Infos;
using IxtaRel.PVPZone;
using IxtaRel.Services;

namespace IxtaRel;

/// <summary>
/// IxtaRel 插件主类
/// </summary>
public sealed class IxtaRel : IDalamudPlugin, IDisposable
{
    /// <summary>
    /// Registered chat command; OnCommand ignores its arguments and only toggles the main window.
    /// </summary>
    private const string CommandName = "/tyniaradar";

    public string Name => "IxtaRel";
    /// <summary>
    /// The window constructors read Config, so Initialize loads it before any window is built.
    /// </summary>
    public PluginConfig Config { get; private set; } = null!;
    public WindowSystem WindowSystem { get; private set; } = null!;
    public MainWindow MainWindow { get; set; } = null!;
    public AllPlayersWindow AllPlayersWindow { get; set; } = null!;
    public MarkerPanel MarkerPanel { get; set; } = null!;
    public TargetSelectWindow TargetSelectWindow { get; set; } = null!;
    public SettingsWindow SettingsWindow { get; set; } = null!;
    public LineListWindow LineListWindow { get; set; } = null!;
    public WatchListWindow WatchListWindow { get; set; } = null!;
    public PlayerManager PlayerManager { get; set; } = null!;
    public OverlayRenderer OverlayRenderer { get; set; } = null!;
    public MapOverlayRenderer MapOverlayRenderer { get; set; } = null!;
    public MarkerService MarkerService { get; private set; } = null!;
    public WaymarkTrackingService WaymarkTracking { get; private set; } = null!;
    public QuickMarkerService QuickMarker { get; private set; } = null!;
    public Services.UsedNameIntegration UsedNameIntegration { get; private set; } = null!;
    public TargetInfoModifier TargetInfoModifier { get; private set; } = null!;

    // 添加标记
    private bool isDev = false;

    // 添加标志位，避免在释放时访问已释放的资源
    private bool _isDisposed;

    // ===== 配置保存（Dirty + Debounce）=====
    private bool _configDirty;
    /// <summary>
    /// Tick of the most recent SaveConfig call; every call restarts the two-second quiet period
    /// measured in FrameworkUpdate.
    /// </summary>
    private long _lastConfigChangeTick;
    /// <summary>
    /// Holds 0 when idle and 1 while a background write runs; it is switched with Interlocked so
    /// only one write runs at a time, and Dispose can wait for it to return to 0.
    /// </summary>
    private int _isSavingConfig; // 防止重入
    private const int ConfigSaveDebounceMs = 2000; // 两秒无变更后再落盘，避免每次改动都阻塞主线程
    /// <summary>
    /// Time of the last window-state comparison in DrawUI, used to run that comparison at most
    /// about twice a second.
    /// </summary>
    private long _lastSaveWindowStatesTick;

    public IxtaRel(IDalamudPluginInterface pluginInterface)
    {
        // 检测是否为开发模式构建或第三方编译
        if (pluginInterface.IsDev || (pluginInterface.SourceRepository != null && !pluginInterface.SourceRepository.Contains("sample-maintainer")))
        {
            // With this flag set, Initialize never runs and Dispose returns at once, so the
            // instance stays inert with no hooks, windows or services. The flag is set for dev
            // loads and for any source repository whose text lacks the expected value.
            isDev = true;
            return;
        }

        try
        {
            Initialize(pluginInterface);
        }
        catch (Exception ex)
        {
            // Initialize may fail partway through, so the cleanup removes whatever was registered
            // before the exception is rethrown.
            CleanupAfterCtorFailure(ex);
            throw; // 让 Dalamud 感知失败并正确卸载
        }
    }

    /// <summary>
    /// Order matters here: services come first, then Config, then the components and windows that
    /// read both, and the event hooks come last so no callback sees a half-built plugin.
    /// </summary>
    private void Initialize(IDalamudPluginInterface pluginInterface)
    {
        // 初始化DService依赖注入系统
        DService.Init(pluginInterface, () => new DServiceInitOptions().Disable<TooltipManager>().Disable<ContextMenuManager>().Disable<AchievementManager>().Disable<CharacterStatusManager>().Disable<ChatManager>().Disable<ControllerManager>().Disable<GameResourceManager>().Disable<InputIDManager>().Disable<UseActionManager>().Disable<LogMessageManager>().Disable<AetheryteRecordManager>().Disable<StandardTimeManager>().Disable<ItemSourceManager>().Disable<LinkPayloadManager>().Disable<InstancesManager>().Disable<FrameworkManager>().Disable<GameState>().Disable<FontManager>().Disable<ZoneIndicatorRenderer>().Disable<LocalPlayerState>().Disable<ImageHelper>());
        // Fills the static [PluginService] properties of Service; every Service.X access below
        // depends on this call.
        pluginInterface.Create<Service>();

        // 加载配置（在 WindowSystem 创建前，窗口构造会读取 Config）
        Config = pluginInterface.GetPluginConfig() as PluginConfig ?? new PluginConfig();
        // Initialize may add missing entries; ConfigNeedsSaveAfterInit reports that, and
        // SaveConfig only marks the config dirty, so the disk write happens on a later framework
        // tick.
        Config.Initialize();

        // 初始化时先补齐缺失的插入点
        if (Config.ConfigNeedsSaveAfterInit)
        {
            SaveConfig();
        }

        // 初始化玩家管理器
        PlayerManager = new PlayerManager(this);

        // 初始化标记服务
        MarkerService = new MarkerService(this);
        // Both trackers keep per-zone state, which TerritoryChanged clears through Reset.
        WaymarkTracking = new WaymarkTrackingService(this);
        QuickMarker = new QuickMarkerService(this);

        // 初始化 UsedName 集成服务
        UsedNameIntegration = new Services.UsedNameIntegration(pluginInterface);

        // 初始化渲染器
        OverlayRenderer = new OverlayRenderer(this);
        MapOverlayRenderer = new MapOverlayRenderer(this);

        // 初始化目标信息修改器
        TargetInfoModifier = new TargetInfoModifier(this);

        // 初始化窗口系统
        WindowSystem = new WindowSystem("IxtaRel");

        // Each window gets the plugin instance and reaches Config and the services through it.
        MainWindow = new MainWindow(this);
        AllPlayersWindow = new AllPlayersWindow(this);
        MarkerPanel = new MarkerPanel(this);
        TargetSelectWindow = new TargetSelectWindow(this);
        SettingsWindow = new SettingsWindow(this);
        LineListWindow = new LineListWindow(this);
        WatchListWindow = new WatchListWindow(this);

        WindowSystem.AddWindow(MainWindow);
        WindowSystem.AddWindow(AllPlayersWindow);
        WindowSystem.AddWindow(MarkerPanel);
        WindowSystem.AddWindow(TargetSelectWindow);
        WindowSystem.AddWindow(SettingsWindow);
        WindowSystem.AddWindow(LineListWindow);
        WindowSystem.AddWindow(WatchListWindow);

        // 同步上次窗口开关状态
        if (Config.SaveWindowStates)
        {
            // Open states are restored only when SaveWindowStates is on; otherwise
            // ApplyCurrentTerritoryWindowState decides from the current zone.
            MainWindow.IsOpen = Config.MainWindowIsOpen;
            AllPlayersWindow.IsOpen = Config.AllPlayersWindowIsOpen;
            MarkerPanel.IsOpen = Config.MarkerPanelIsOpen;
            TargetSelectWindow.IsOpen = Config.TargetSelectWindowIsOpen;
            SettingsWindow.IsOpen = Config.SettingsWindowIsOpen;
            LineListWindow.IsOpen = Config.LineListWindowIsOpen;
            WatchListWindow.IsOpen = Config.WatchListWindowIsOpen;
        }

        // 注册命令
        Service.CommandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "打开/关闭IxtaRel主窗口"
        });

        // 注册事件
        Service.ClientState.TerritoryChanged += TerritoryChanged;
        // Login reapplies the zone-based window logic and Logout closes all managed windows.
        Service.ClientState.Login += OnLogin;
        Service.ClientState.Logout += OnLogout;
        Service.Framework.Update += FrameworkUpdate;
        pluginInterface.UiBuilder.Draw += DrawUI;
        pluginInterface.UiBuilder.OpenMainUi += OpenMainWindow;
        pluginInterface.UiBuilder.OpenConfigUi += OpenConfig;

        // 禁用自动隐藏
        pluginInterface.UiBuilder.DisableAutomaticUiHide = true;
        pluginInterface.UiBuilder.DisableCutsceneUiHide = true;

        // Runs the zone logic once for the zone the player is already in when the plugin loads.
        ApplyCurrentTerritoryWindowState();
    }

    private void OnCommand(string command, string args)
    {
        MainWindow.Toggle();
    }

    private void TerritoryChanged(uint territoryId)
    {
        // Read before OnTerritoryChanged updates it, so the code below can tell an entry into PvP
        // from a move between two PvP zones.
        var wasInPvpZone = PlayerManager.IsInPvpZone;
        PlayerManager.OnTerritoryChanged(territoryId);
        WaymarkTracking.Reset();
        QuickMarker.Reset();

 
        // 切图时清除非固定连线（One-shot 阵法）
        if (Config.Lines.Count > 0)
        {
            // Collects the non-temporary lines; the list replaces Config.Lines only if at least
            // one temporary line was found, so a zone change with no temporary lines neither
            // changes the list nor marks the config dirty.
            List<连线数据> keptLines = new List<连线数据>(Config.Lines.Count);
            var hasTemporaryLines = false;

            foreach (var line in Config.Lines)
            {
                if (line.IsTemporary)
                {
                    hasTemporaryLines = true;
                }
                else
                {
                    keptLines.Add(line);
                }
            }

            if (hasTemporaryLines)
            {
                Config.Lines = keptLines;
                SaveConfig();
            }
        }

        // 根据配置在切图时重置标记面板和连线列表数据
        if (Config.AutoResetMarkerPanelOnTerritoryChange)
        {
            MarkerPanel.ResetOnTerritoryChange();
        }
        if (Config.AutoResetLineListOnTerritoryChange)
        {
            LineListWindow.ResetOnTerritoryChange();
        }

        // 自动打开窗口逻辑：进入PVP区域时
        if (PlayerManager.IsInPvpZone && !wasInPvpZone)
        {
            // Windows auto-open only on a non-PvP to PvP transition, so moving from one PvP zone
            // to another does not reopen windows the user closed.
            if (Config.AutoOpenMainWindowOnPvp)
                MainWindow.IsOpen = true;
            if (Config.AutoOpenAllPlayersWindowOnPvp)
                AllPlayersWindow.IsOpen = true;
            if (Config.AutoOpenMarkerPanelOnPvp)
                MarkerPanel.IsOpen = true;
        }

        // 兜底防护：非 PVP 图且未开启保存窗口状态/全地图模式时，强制关闭插件窗口
        if (!PlayerManager.IsInPvpZone && !Config.SaveWindowStates && !Config.EnableOnAllMaps)
        {
            // Windows are forced shut only when all three hold: outside PvP, window states not
            // saved, and the all-maps mode off.
            CloseManagedWindows();
        }
    }

    /// <summary>
    /// 强制关闭插件管理的 UI 窗口
    /// </summary>
    private void CloseManagedWindows()
    {
        MainWindow.IsOpen = false;
        AllPlayersWindow.IsOpen = false;
        MarkerPanel.IsOpen = false;
        TargetSelectWindow.IsOpen = false;
        SettingsWindow.IsOpen = false;
        LineListWindow.IsOpen = false;
        WatchListWindow.IsOpen = false;
    }

    /// <summary>
    /// Copies each window's IsOpen into its Config flag when the two differ; however many differ,
    /// the method calls SaveConfig at most once.
    /// </summary>
    private void SaveWindowStatesIfChanged()
    {
        var changed = false;

        if (Config.MainWindowIsOpen != MainWindow.IsOpen)
        {
            Config.MainWindowIsOpen = MainWindow.IsOpen;
            changed = true;
        }

        if (Config.AllPlayersWindowIsOpen != AllPlayersWindow.IsOpen)
        {
            Config.AllPlayersWindowIsOpen = AllPlayersWindow.IsOpen;
            changed = true;
        }

        if (Config.MarkerPanelIsOpen != MarkerPanel.IsOpen)
        {
            Config.MarkerPanelIsOpen = MarkerPanel.IsOpen;
            changed = true;
        }

        if (Config.TargetSelectWindowIsOpen != TargetSelectWindow.IsOpen)
        {
            Config.TargetSelectWindowIsOpen = TargetSelectWindow.IsOpen;
            changed = true;
        }

        if (Config.SettingsWindowIsOpen != SettingsWindow.IsOpen)
        {
            Config.SettingsWindowIsOpen = SettingsWindow.IsOpen;
            changed = true;
        }

        if (Config.LineListWindowIsOpen != LineListWindow.IsOpen)
        {
            Config.LineListWindowIsOpen = LineListWindow.IsOpen;
            changed = true;
        }

        if (Config.WatchListWindowIsOpen != WatchListWindow.IsOpen)
        {
            Config.WatchListWindowIsOpen = WatchListWindow.IsOpen;
            changed = true;
        }

        if (changed)
        {
            SaveConfig();
        }
    }

    /// <summary>
    /// Runs every frame. Player data is refreshed first so that waymark tracking, the marker panel
    /// timers and quick marking all work from the same frame's player list.
    /// </summary>
    private void FrameworkUpdate(IFramework framework)
    {
        if (_isDisposed) return;
        
        // 更新玩家数据
        PlayerManager.Update();

        WaymarkTracking.Update();

        // 标记面板的“定时/相对自动结束”需要在轮询时检查（项目不订阅 TimeChangedEvent）
        MarkerPanel.Tick();

        // 一键标记轮询（将 cache 中的玩家设置到对应 waymark 位置）
        QuickMarker.Update();

        // 防抖保存配置
        if (_configDirty)
        {
            var now = Environment.TickCount64;
            // Example: SaveConfig at tick 10000; a frame at 11500 sees 1500 ms and waits; a frame
            // at 12000 reaches 2000 and starts a write. A further SaveConfig at 11000 would move
            // the write to 13000. The CompareExchange claims the saving slot and skips the write
            // while another is still running, and the dirty flag stays set until a later frame.
            if (now - _lastConfigChangeTick >= ConfigSaveDebounceMs && Interlocked.CompareExchange(ref _isSavingConfig, 1, 0) == 0)
            {
                // Cleared before the write, so a change made during the write marks the config
                // dirty again and gets its own save; on failure the catch sets it back.
                _configDirty = false; // 先清 dirty，若 IO 失败也能继续工作
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // The temporary lines are left out of the file but stay in use in memory.
                        SavePluginConfigInternal();
                    }
                    catch (Exception ex)
                    {
                        Service.Log.Error($"[IxtaRel] Background config save failed, will retry: {ex.Message}");
                        _configDirty = true; // 写失败则重新 dirty
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _isSavingConfig, 0);
                    }
                });
            }
        }

        // 只在PVP区域自动确认是否回到了
        if (Config.AutoConfirmYesNo && PlayerManager.IsInPvpZone)
        {
            // Clicks Yes on a Yes/No prompt whose text matches the given string, checked every
            // frame but only inside PvP zones.
            AddonSelectYesnoEvent.ClickYes("确定要回到");
        }
    }

    /// <summary>
    /// Draws the windows first, then the world overlay and the map overlay.
    /// </summary>
    private void DrawUI()
    {
        if (_isDisposed) return;
        
        WindowSystem.Draw();
        OverlayRenderer.Draw();
        MapOverlayRenderer.Draw();

        if (Config.SaveWindowStates)
        {
            var now = Environment.TickCount64;
            // Window states are compared only after more than 500 ms has passed, which keeps the
            // per-frame cost low; a change then reaches disk through the debounced save.
            if (now - _lastSaveWindowStatesTick > 500)
            {
                SaveWindowStatesIfChanged();
                _lastSaveWindowStatesTick = now;
            }
        }
    }

    private void OpenMainWindow()
    {
        MainWindow.Toggle();
    }

    private void OpenConfig()
    {
        SettingsWindow.Toggle();
    }

    /// <summary>
    /// Shared by startup and login. It refreshes the zone state in PlayerManager from the current
    /// territory before the IsInPvpZone check.
    /// </summary>
    private void ApplyCurrentTerritoryWindowState()
    {
        PlayerManager.OnTerritoryChanged(Service.ClientState.TerritoryType);

        // 根据当前区域处理窗口显示（即使不保存状态，也应根据当前位置状态初始化）
        if (!Config.SaveWindowStates)
        {
            // When window states are saved, the restored open states from Initialize are kept and
            // nothing here changes them.
            if (PlayerManager.IsInPvpZone)
            {
                if (Config.AutoOpenMainWindowOnPvp) MainWindow.IsOpen = true;
                if (Config.AutoOpenAllPlayersWindowOnPvp) AllPlayersWindow.IsOpen = true;
                if (Config.AutoOpenMarkerPanelOnPvp) MarkerPanel.IsOpen = true;
            }
            else
            {
                // 确保处于非 PVP 状态时，由插件管理的窗口不会滞留
                CloseManagedWindows();
            }
        }
    }

    private void OnLogin()
    {
        ApplyCurrentTerritoryWindowState();
    }

    /// <summary>
    /// Both arguments are ignored; every logout closes all managed windows.
    /// </summary>
    private void OnLogout(int type, int code)
    {
        CloseManagedWindows();
    }

    public void Dispose()
    {
        // Returns at once if the dev flag is set, because the services and components were never
        // created in that case; it also returns on a second call.
        if (isDev || _isDisposed) return;
        
        // 首先设置标志位，防止后续操作访问已释放的资源
        _isDisposed = true;
        
        // 尽早关闭 UI 入口，减少卸载过程中仍然触发 Draw/交互的窗口
        try
        {
            // Each step has its own try/catch, so one failing step does not stop the rest of the
            // shutdown.
            CloseManagedWindows();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: CloseManagedWindows failed", ex);
        }

        try
        {
            // 取消注册UI事件
            Service.PluginInterface.UiBuilder.Draw -= DrawUI;
            Service.PluginInterface.UiBuilder.OpenMainUi -= OpenMainWindow;
            Service.PluginInterface.UiBuilder.OpenConfigUi -= OpenConfig;
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: Unsubscribe UI events failed", ex);
        }

        try
        {
            Service.CommandManager.RemoveHandler(CommandName);
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: Remove command handler failed", ex);
        }

        // 取消注册事件
        try
        {
            Service.ClientState.TerritoryChanged -= TerritoryChanged;
            Service.ClientState.Login -= OnLogin;
            Service.ClientState.Logout -= OnLogout;
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: Unsubscribe ClientState events failed", ex);
        }

        try
        {
            Service.Framework.Update -= FrameworkUpdate;
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: Unsubscribe Framework event failed", ex);
        }

        // 释放渲染器资源（优先释放，确保不再产生绘制回调）
        try
        {
            OverlayRenderer.Dispose();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: OverlayRenderer failed", ex);
        }

        try
        {
            MapOverlayRenderer.Dispose();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: MapOverlayRenderer failed", ex);
        }

        // 释放目标信息修改器资源
        try
        {
            TargetInfoModifier.Dispose();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: TargetInfoModifier failed", ex);
        }

        // 释放玩家管理器资源
        try
        {
            PlayerManager.Dispose();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: PlayerManager failed", ex);
        }

        try
        {
            WaymarkTracking.Dispose();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: WaymarkTracking failed", ex);
        }

        // 保存配置（在释放服务之前保存）
        try
        {
            // 确保任何正在进行的后台保存已完成，避免并发序列化/写盘竞态
            var waitSpin = 0;
            // Waits for a running background write to end, for at most 500 one-millisecond sleeps,
            // then saves anyway.
            while (Interlocked.CompareExchange(ref _isSavingConfig, 0, 0) != 0 && waitSpin < 500)
            {
                Thread.Sleep(1);
                waitSpin++;
            }

            // As in the background write, the temporary lines are left out of the file.
            SavePluginConfigInternal();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: Save config failed", ex);
        }

        // 最后释放服务，避免上面保存配置时访问已销毁的 Service
        try
        {
            // Runs last because the save above still uses Service.PluginInterface and Service.Log.
            DService.Uninit();
        }
        catch (Exception ex)
        {
            Service.Log.Error("[IxtaRel] Dispose: DService.Uninit failed", ex);
        }
    }

    /// <summary>
    /// Mirrors Dispose but guards every access with a null check, since construction may have
    /// failed before services were injected or components were created.
    /// </summary>
    private void CleanupAfterCtorFailure(Exception ctorException)
    {
        Service.Log?.Error(ctorException, "[IxtaRel] 插件构造失败，执行兜底清理");

        TryCleanup(() =>
        {
            if (Service.PluginInterface != null)
            {
                Service.PluginInterface.UiBuilder.Draw -= DrawUI;
                Service.PluginInterface.UiBuilder.OpenMainUi -= OpenMainWindow;
                Service.PluginInterface.UiBuilder.OpenConfigUi -= OpenConfig;
            }
        });

        TryCleanup(() =>
        {
            Service.CommandManager?.RemoveHandler(CommandName);
        });

        TryCleanup(() =>
        {
            if (Service.ClientState != null)
            {
                Service.ClientState.TerritoryChanged -= TerritoryChanged;
                Service.ClientState.Login -= OnLogin;
                Service.ClientState.Logout -= OnLogout;
            }
        });

        TryCleanup(() =>
        {
            if (Service.Framework != null)
            {
                Service.Framework.Update -= FrameworkUpdate;
            }
        });

        // The null-conditional calls skip components whose constructor never ran; each step runs
        // through TryCleanup so one failure does not stop the others.
        TryCleanup(() => OverlayRenderer?.Dispose());
        TryCleanup(() => MapOverlayRenderer?.Dispose());
        TryCleanup(() => TargetInfoModifier?.Dispose());
        TryCleanup(() => PlayerManager?.Dispose());
        TryCleanup(() => WaymarkTracking?.Dispose());
        TryCleanup(() => DService.Uninit());
    }

    /// <summary>
    /// Logs and swallows the exception, so the caller can go on with the next cleanup step.
    /// </summary>
    private static void TryCleanup(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Service.Log?.Error(ex, "[IxtaRel] 兜底清理单项失败");
        }
    }

    /// <summary>
    /// 标记配置已变更，触发延迟保存
    /// </summary>
    public void SaveConfig()
    {
        // Never writes to disk itself; it marks the config dirty and restarts the debounce, so a
        // burst of changes leads to one write two seconds after the last change.
        _configDirty = true;
        _lastConfigChangeTick = Environment.TickCount64;
    }

    /// <summary>
    /// 实际将当前配置写入磁盘，内部方法，包含过滤临时连线和防护错误
    /// </summary>
    private void SavePluginConfigInternal()
    {
        // The config that is written: Config itself, or a copy of it without the temporary lines.
        // Config.Lines is never swapped out, so lines that the main thread adds, removes or drops
        // on a zone change during a background write are kept, and the temporary lines stay in
        // use in memory.
        var savedConfig = Config;

        // 过滤临时连线，只在存在临时连线时替换集合
        if (Config.Lines.Count > 0)
        {
            List<连线数据> persistentLines = new List<连线数据>(Config.Lines.Count);
            foreach (var line in Config.Lines)
            {
                if (!line.IsTemporary)
                {
                    persistentLines.Add(line);
                }
            }

            // Example: with 5 lines, 2 of them temporary, persistentLines holds 3; the counts
            // differ, so a copy holding the 3 is written and Config keeps its 5. With no
            // temporary lines the counts match and Config itself is written.
            if (persistentLines.Count != Config.Lines.Count)
            {
                savedConfig = Config.WithLines(persistentLines);
            }
        }

        // If this call throws, the exception reaches the background task's catch.
        Service.PluginInterface.SavePluginConfig(savedConfig);
    }
}

/// <summary>
/// Static holders for the Dalamud services. Dalamud injects them into the [PluginService]
/// properties when Initialize calls pluginInterface.Create&lt;Service&gt;().
/// </summary>
public class Service
{
    [PluginService] public static ICommandManager CommandManager { get; private set; } = null!;
    [PluginService] public static IPluginLog Log { get; private set; } = null!;
    [PluginService] public static IClientState ClientState { get; private set; } = null!;
    [PluginService] public static IGameGui GameGui { get; private set; } = null!;
    [PluginService] public static IFramework Framework { get; private set; } = null!;
    [PluginService] public static ISigScanner SigScanner { get; private set; } = null!;
    [PluginService] public static IDalamudPluginInterface PluginInterface { get; private set; } = null!;
    [PluginService] public static IDataManager DataManager { get; private set; } = null!;
    [PluginService] public static ITextureProvider TextureProvider { get; private set; } = null!;
    [PluginService] public static IObjectTable ObjectTable { get; private set; } = null!;
    [PluginService] public static IPartyList PartyList { get; private set; } = null!;
    [PluginService] public static ITargetManager TargetManager { get; private set; } = null!;
    [PluginService] public static IToastGui ToastGui { get; private set; } = null!;
    /// <summary>
    /// Public parameterless constructor that lets Create&lt;Service&gt;() build the instance that
    /// receives the injected properties.
    /// </summary>
    public Service() { }
}
