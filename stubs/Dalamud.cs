/*
 * Stand-in for the Dalamud plug-in host's API: the plug-in and configuration interfaces, the
 * [PluginService] attribute, the services a plug-in is handed, the game object types, SeString,
 * MemoryHelper, the addon lifecycle and the window system. Only the members the plug-in calls
 * are here; StandIn.Host implements the services and StandIn.Game holds the game's state.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Statuses;
using Dalamud.Game.Command;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;
using Lumina.Excel;

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}

namespace Dalamud.IoC
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable
    {
    }

    public interface IUiBuilder
    {
        event Action Draw;
        event Action OpenMainUi;
        event Action OpenConfigUi;
        bool DisableAutomaticUiHide { get; set; }
        bool DisableCutsceneUiHide { get; set; }
    }

    public interface IDalamudPluginInterface
    {
        bool IsDev { get; }
        string? SourceRepository { get; }
        IUiBuilder UiBuilder { get; }
        T? Create<T>(params object[] scopedObjects) where T : class;
        Dalamud.Configuration.IPluginConfiguration? GetPluginConfig();
        void SavePluginConfig(Dalamud.Configuration.IPluginConfiguration? config);
        Ipc.ICallGateSubscriber<T1, TRet> GetIpcSubscriber<T1, TRet>(string name);
    }
}

namespace Dalamud.Plugin.Ipc
{
    public interface ICallGateSubscriber<T1, TRet>
    {
        TRet InvokeFunc(T1 arg);
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public CommandInfo(HandlerDelegate handler) => Handler = handler;

        public HandlerDelegate Handler { get; }
        public string HelpMessage { get; set; } = string.Empty;
    }
}

namespace Dalamud.Game
{
    public interface ISigScanner
    {
    }
}

namespace Dalamud.Game.Text.SeStringHandling
{
    public sealed class SeString
    {
        public SeString(string text) => TextValue = text;

        public string TextValue { get; }

        public static implicit operator SeString(string text) => new(text);

        public override string ToString() => TextValue;
    }
}

namespace Dalamud.Memory
{
    public static class MemoryHelper
    {
        public static string ReadStringNullTerminated(nint address) => Marshal.PtrToStringUTF8(address) ?? string.Empty;
    }
}

namespace Dalamud.Game.ClientState.Objects.Enums
{
    public enum ObjectKind : byte
    {
        None,
        Player,
        BattleNpc,
        EventNpc,
    }
}

namespace Dalamud.Game.ClientState.Statuses
{
    public sealed class Status
    {
        public uint StatusId { get; init; }
        public ushort Param { get; init; }
        public float RemainingTime { get; init; }
        public RowRef<Lumina.Excel.Sheets.Status> GameData => new(StatusId);
    }
}

namespace Dalamud.Game.ClientState.Objects.Types
{
    public interface IGameObject
    {
        SeString Name { get; }
        ulong GameObjectId { get; }
        nint Address { get; }
        ObjectKind ObjectKind { get; }
        Vector3 Position { get; }
        float Rotation { get; }
        bool IsDead { get; }
    }

    public interface ICharacter : IGameObject
    {
        uint CurrentHp { get; }
        RowRef<Lumina.Excel.Sheets.ClassJob> ClassJob { get; }
    }

    public interface IBattleChara : ICharacter
    {
        IEnumerable<Status> StatusList { get; }
        bool IsCasting { get; }
        uint CastActionId { get; }
    }
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public interface IPlayerCharacter : IBattleChara
    {
        RowRef<Lumina.Excel.Sheets.World> HomeWorld { get; }
    }
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent
    {
        PreSetup,
        PostSetup,
        PreUpdate,
        PostUpdate,
        PreDraw,
        PostDraw,
    }

    public interface IAddonLifecycle
    {
        delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

        void RegisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);
        void UnregisterListener(AddonEventDelegate handler);
    }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    public readonly record struct AtkUnitBasePtr(nint Address);

    public class AddonArgs
    {
        public string AddonName { get; init; } = string.Empty;
        public AtkUnitBasePtr Addon { get; init; }
    }
}

namespace Dalamud.Plugin.Services
{
    public interface IPluginLog
    {
        void Error(string messageTemplate, params object[] values);
        void Error(Exception? exception, string messageTemplate, params object[] values);
    }

    public interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);
        bool RemoveHandler(string command);
        bool ProcessCommand(string content);
    }

    public interface IFramework
    {
        event Action<IFramework> Update;
    }

    public interface IClientState
    {
        ushort TerritoryType { get; }
        event Action<uint> TerritoryChanged;
        event Action Login;
        event Action<int, int> Logout;
    }

    public interface IGameGui
    {
        bool WorldToScreen(Vector3 worldPos, out Vector2 screenPos);
        nint GetAddonByName(string name, int index = 1);
    }

    public interface IDataManager
    {
        IEnumerable<T> GetExcelSheet<T>() where T : struct, IExcelRow;
    }

    public interface IDalamudTextureWrap
    {
        nint Handle { get; }
    }

    public interface ISharedImmediateTexture
    {
        IDalamudTextureWrap GetWrapOrEmpty();
    }

    public interface ITextureProvider
    {
        ISharedImmediateTexture GetFromGameIcon(uint iconId);
    }

    public interface IObjectTable : IEnumerable<IGameObject>
    {
        IPlayerCharacter? LocalPlayer { get; }
    }

    public interface IPartyList
    {
    }

    public interface ITargetManager
    {
        IGameObject? Target { get; set; }
        IGameObject? FocusTarget { get; set; }
    }

    public interface IToastGui
    {
    }
}

namespace Dalamud.Interface
{
    public enum FontAwesomeIcon
    {
        Cog,
        Lock,
        LockOpen,
        Sync,
        Cube,
        Eye,
    }
}

namespace Dalamud.Interface.Windowing
{
    public sealed class TitleBarButton
    {
        public Dalamud.Interface.FontAwesomeIcon Icon { get; set; }
        public Vector2 IconOffset { get; set; }
        public Action<ImGuiMouseButton>? Click { get; set; }
        public Action? ShowTooltip { get; set; }
        public int Priority { get; set; }
    }

    public abstract class Window
    {
        protected Window(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => (WindowName, Flags) = (name, flags);

        public string WindowName { get; set; }
        public bool IsOpen { get; set; }
        public ImGuiWindowFlags Flags { get; set; }
        public Vector2? Size { get; set; }
        public ImGuiCond SizeCondition { get; set; }
        public bool RespectCloseHotkey { get; set; } = true;
        public List<TitleBarButton> TitleBarButtons { get; set; } = new();

        internal bool WasOpen { get; set; }

        public void Toggle() => IsOpen = !IsOpen;

        public virtual void PreDraw()
        {
        }

        public abstract void Draw();

        public virtual void PostDraw()
        {
        }

        public virtual void OnOpen()
        {
        }

        public virtual void OnClose()
        {
        }
    }

    /// <summary>
    /// Draws each open window inside ImGui.Begin/End, with PreDraw before and PostDraw after, its
    /// title-bar buttons as widgets labelled by their icon, and OnOpen/OnClose on each change of
    /// its open state.
    /// </summary>
    public sealed class WindowSystem
    {
        private readonly List<Window> _windows = new();

        /// <summary>
        /// imNamespace is ignored in this stub. In Dalamud it sets the ImGui ID space that the
        /// system's windows are drawn in.
        /// </summary>
        public WindowSystem(string? imNamespace = null)
        {
        }

        public IReadOnlyList<Window> Windows => _windows;

        public void AddWindow(Window window) => _windows.Add(window);

        public void Draw()
        {
            foreach (var window in _windows.ToList())
            {
                Notify(window);
                if (!window.IsOpen) continue;
                window.PreDraw();
                if (window.Size is { } size) ImGui.SetNextWindowSize(size, window.SizeCondition);
                var open = true;
                if (ImGui.Begin(window.WindowName, ref open, window.Flags))
                {
                    foreach (var button in window.TitleBarButtons.OrderBy(b => b.Priority))
                    {
                        // This stub draws each title-bar button as an ordinary button in the
                        // window body, labelled with the icon's enum name, and it ignores
                        // IconOffset and ShowTooltip. Dalamud draws these buttons as icons in the
                        // window's title bar.
                        ImGui.Button($"{button.Icon}##titlebar");
                        foreach (var mouse in new[] { ImGuiMouseButton.Left, ImGuiMouseButton.Right })
                            if (ImGui.IsItemClicked(mouse)) button.Click?.Invoke(mouse);
                    }

                    window.Draw();
                }

                // End is called even when Begin returned false. This matches ImGui's rule that
                // every Begin is paired with an End.
                ImGui.End();
                window.PostDraw();
                if (!open) window.IsOpen = false;
                Notify(window);
            }
        }

        private static void Notify(Window window)
        {
            if (window.IsOpen == window.WasOpen) return;
            window.WasOpen = window.IsOpen;
            if (window.IsOpen) window.OnOpen();
            else window.OnClose();
        }
    }
}

namespace Dalamud.Plugin.Ipc.Exceptions
{
    /// <summary>Thrown when no plug-in provides the IPC function asked for.</summary>
    public sealed class IpcNotReadyError(string name) : Exception($"IPC {name} is not ready");
}
