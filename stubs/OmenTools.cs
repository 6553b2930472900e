/*
 * Stand-in for the OmenTools library that sits on Dalamud: the service holder DService with its
 * options and the manager types a plug-in may disable (empty here), the execute-command manager
 * (flag 301 sets a head marker), the waymark commands, the Yes/No prompt answer, the game-data
 * getter and OmenTools' own object table. Each acts on the stand-in game, StandIn.Game.
 */
using System.Numerics;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Plugin;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Excel;
using OmenTools.Dalamud.Services.Game.Object.Abstractions.ObjectKinds;
using OmenTools.Info.Game.Enums;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;

namespace OmenTools
{
    public sealed class DServiceInitOptions
    {
        public HashSet<Type> Disabled { get; } = new();

        public DServiceInitOptions Disable<T>()
        {
            Disabled.Add(typeof(T));
            return this;
        }
    }

    public sealed class DService
    {
        private static DService? _instance;

        private DService(IAddonLifecycle addonLifecycle, DServiceInitOptions options) => (AddonLifecycle, Options) = (addonLifecycle, options);

        public IAddonLifecycle AddonLifecycle { get; }
        public DServiceInitOptions Options { get; }
        public ObjectTable ObjectTable { get; } = new();

        public static void Init(IDalamudPluginInterface pluginInterface, Func<DServiceInitOptions>? options = null) =>
            _instance = new DService(((StandIn.Host.PluginInterface)pluginInterface).Host.AddonLifecycle, options?.Invoke() ?? new DServiceInitOptions());

        public static void Uninit() => _instance = null;

        public static DService Instance() => _instance ?? throw new InvalidOperationException("DService is not initialised");
    }

    /// <summary>OmenTools' view of the game's object table.</summary>
    public sealed class ObjectTable
    {
        public IGameObject? SearchByID(ulong gameObjectId) =>
            StandIn.Game.Objects.OfType<global::Dalamud.Game.ClientState.Objects.Types.ICharacter>().FirstOrDefault(o => o.GameObjectId == gameObjectId) is { } found ? new Character(found) : null;

        private sealed class Character(global::Dalamud.Game.ClientState.Objects.Types.ICharacter source) : ICharacter
        {
            public ulong GameObjectId => source.GameObjectId;
            public RowRef<Lumina.Excel.Sheets.ClassJob> ClassJob => source.ClassJob;
        }
    }
}

namespace OmenTools.Dalamud.Services.Game.Object.Abstractions.ObjectKinds
{
    public interface IGameObject
    {
        ulong GameObjectId { get; }
    }

    public interface ICharacter : IGameObject
    {
        RowRef<Lumina.Excel.Sheets.ClassJob> ClassJob { get; }
    }
}

namespace OmenTools.OmenService.Abstractions
{
    public abstract class OmenServiceBase<T> where T : OmenServiceBase<T>, new()
    {
        private static T? _instance;

        public static T Instance() => _instance ??= new T();
    }
}

namespace OmenTools.Info.Game.Enums
{
    public enum ExecuteCommandComplexFlag
    {
        /// <summary>Sets head marker slot param1 on the target; the slot it already holds clears it.</summary>
        MarkTarget = 301,
    }
}

namespace OmenTools.OmenService
{
    public sealed class ExecuteCommandManager : Abstractions.OmenServiceBase<ExecuteCommandManager>
    {
        /// <summary>
        /// In this stub only MarkTarget with a slot below 17 does anything, and it writes straight
        /// into the MarkingController marker array: the target is taken off every slot it held,
        /// then placed in param1 unless that slot already held it. The real manager passes any flag
        /// and its parameters on to the game's command handler instead of changing client state
        /// itself.
        /// </summary>
        public unsafe void ExecuteCommandComplex(ExecuteCommandComplexFlag flag, long target, uint param1 = 0, uint param2 = 0, uint param3 = 0, uint param4 = 0)
        {
            if (flag != ExecuteCommandComplexFlag.MarkTarget || param1 >= 17) return;
            var markers = &MarkingController.Instance()->Markers;
            var objectId = (ulong)target;
            var held = (*markers)[(int)param1].ObjectId == objectId;
            for (var i = 0; i < 17; i++)
            {
                if ((*markers)[i].ObjectId == objectId) (*markers)[i].ObjectId = 0;
            }

            if (!held) (*markers)[(int)param1].ObjectId = objectId;
        }
    }

    public sealed class TooltipManager;
    public sealed class ContextMenuManager;
    public sealed class AchievementManager;
    public sealed class CharacterStatusManager;
    public sealed class ChatManager;
    public sealed class ControllerManager;
    public sealed class GameResourceManager;
    public sealed class InputIDManager;
    public sealed class UseActionManager;
    public sealed class LogMessageManager;
    public sealed class AetheryteRecordManager;
    public sealed class StandardTimeManager;
    public sealed class ItemSourceManager;
    public sealed class LinkPayloadManager;
    public sealed class InstancesManager;
    public sealed class FrameworkManager;
    public sealed class FontManager;
}

namespace OmenTools.OmenService.ZoneIndicator
{
    public sealed class ZoneIndicatorRenderer;
}

namespace OmenTools.Interop.Game
{
    public sealed class GameState;
    public sealed class LocalPlayerState;
}

namespace OmenTools.Infos
{
    public sealed class ImageHelper;
}

namespace OmenTools.Interop.Game.AddonEvent
{
    public static class AddonSelectYesnoEvent
    {
        /// <summary>Answers Yes on the open Yes/No prompt when its text contains the given text.</summary>
        public static bool ClickYes(string text)
        {
            if (StandIn.Game.YesNoPrompt is not { } prompt || !prompt.Contains(text, StringComparison.Ordinal)) return false;
            StandIn.Game.YesNoPrompt = null;
            StandIn.Game.YesNoAnswers.Add(prompt);
            return true;
        }
    }
}

namespace OmenTools.Interop.Game.Lumina
{
    public static class LuminaGetter
    {
        public static bool TryGetRow<T>(uint rowId, out T row) where T : struct, IExcelRow => StandIn.Game.TryGetRow(rowId, out row);
    }
}

namespace OmenTools.Interop.Game.ExecuteCommand.Implementations
{
    public enum FieldMarkerPoint
    {
        A,
        B,
        C,
        D,
        One,
        Two,
        Three,
        Four,
    }

    /// <summary>Waymarks sent to the server, seen by the whole party.</summary>
    public static class FieldMarkerCommand
    {
        public static void Place(FieldMarkerPoint point, Vector3 position) => StandIn.Game.SetWaymark(point, position, true, false);

        public static void Remove(FieldMarkerPoint point) => StandIn.Game.SetWaymark(point, Vector3.Zero, false, false);
    }
}

namespace OmenTools.Extensions
{
    /// <summary>Waymarks placed on this client only.</summary>
    public static class MarkingControllerExtension
    {
        public static void PlaceLocal(FieldMarkerPoint point, Vector3 position) => StandIn.Game.SetWaymark(point, position, true, true);

        public static void ClearLocal(FieldMarkerPoint point) => StandIn.Game.SetWaymark(point, Vector3.Zero, false, true);
    }
}
