/*
 * Stand-in for the game itself: one plain state that the stand-in host, the example and the tests
 * fill and read. It holds the objects around the player (the object table, with the local player
 * among them), the territory, the target and focus target, the open addons with their text nodes,
 * the Yes/No prompt, the head markers and waymarks (in the marking controller's memory), the
 * requests made to the game's own windows, a plain top-down camera, the area map, and the data
 * sheet rows.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Statuses;
using Dalamud.Game.Text.SeStringHandling;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using OmenTools.Interop.Game.ExecuteCommand.Implementations;
using CharacterStruct = FFXIVClientStructs.FFXIV.Client.Game.Character.Character;

namespace StandIn;

public static unsafe class Game
{
    private static readonly Dictionary<(Type, uint), object> RowsByKey = new();

    public static List<IGameObject> Objects { get; } = new();
    public static IPlayerCharacter? LocalPlayer { get; set; }
    public static ushort TerritoryType { get; set; }
    public static IGameObject? Target { get; set; }
    public static IGameObject? FocusTarget { get; set; }
    public static Dictionary<string, nint> Addons { get; } = new();
    public static string? YesNoPrompt { get; set; }
    public static List<string> YesNoAnswers { get; } = new();
    /// <summary>Requests made to the game's own windows, such as "Inspect 名字".</summary>
    public static List<string> Requests { get; } = new();
    /// <summary>The plain camera: a world point (x, z) is drawn at Centre + (x, z) * Scale - (0, y * Scale).</summary>
    public static Vector2 CameraCentre { get; set; } = new(960, 540);
    public static float CameraScale { get; set; } = 10f;

    /// <summary>Adds a player to the object table; the first one added as local becomes the local player.</summary>
    public static Player AddPlayer(Player player, bool local = false)
    {
        Objects.Add(player);
        if (local) LocalPlayer = player;
        return player;
    }

    public static void AddRow<T>(T row) where T : struct, IExcelRow => RowsByKey[(typeof(T), row.RowId)] = row;

    public static bool TryGetRow<T>(uint rowId, out T row) where T : struct, IExcelRow
    {
        var found = RowsByKey.TryGetValue((typeof(T), rowId), out var value);
        row = found ? (T)value! : default;
        return found;
    }

    public static IEnumerable<T> Sheet<T>() where T : struct, IExcelRow =>
        RowsByKey.Values.OfType<T>().OrderBy(r => r.RowId);

    public static ulong MarkerHolder(int slot) => MarkingController.Instance()->Markers[slot].ObjectId;

    public static FieldMarker Waymark(FieldMarkerPoint point) => MarkingController.Instance()->FieldMarkers[(int)point];

    internal static void SetWaymark(FieldMarkerPoint point, Vector3 position, bool active, bool local) =>
        MarkingController.Instance()->FieldMarkers[(int)point] = new FieldMarker { Position = position, Active = active, Local = local };

    /// <summary>Opens a visible addon with the given number of text nodes, all empty.</summary>
    public static nint OpenAddon(string name, int nodeCount)
    {
        var addon = (AtkUnitBase*)NativeMemory.AllocZeroed((nuint)sizeof(AtkUnitBase));
        addon->IsVisible = true;
        addon->UldManager.NodeListCount = (ushort)nodeCount;
        addon->UldManager.NodeList = (AtkResNode**)NativeMemory.AllocZeroed((nuint)(Math.Max(1, nodeCount) * sizeof(nint)));
        for (var i = 0; i < nodeCount; i++)
        {
            var node = (AtkTextNode*)NativeMemory.AllocZeroed((nuint)sizeof(AtkTextNode));
            node->AtkResNode.Type = NodeType.Text;
            addon->UldManager.NodeList[i] = (AtkResNode*)node;
        }

        return Addons[name] = (nint)addon;
    }

    /// <summary>
    /// Opens the area map window at (x, y), size (width, height) and scale, showing a map with the
    /// given size factor and offset; the map's centre is at the window's centre.
    /// </summary>
    public static void OpenAreaMap(short x, short y, ushort width, ushort height, float scale, short sizeFactor, short offsetX, short offsetY)
    {
        var addon = (AtkUnitBase*)OpenAddon("AreaMap", 0);
        (addon->X, addon->Y, addon->Width, addon->Height, addon->Scale) = (x, y, width, height, scale);
        var agent = FFXIVClientStructs.FFXIV.Client.UI.Agent.AgentMap.Instance();
        (agent->SelectedMapSizeFactor, agent->SelectedOffsetX, agent->SelectedOffsetY) = (sizeFactor, offsetX, offsetY);
    }

    private static AtkTextNode* TextNode(string name, int index) =>
        (AtkTextNode*)((AtkUnitBase*)Addons[name])->UldManager.NodeList[index];

    public static void SetAddonText(string name, int index, string text) => TextNode(name, index)->SetText(text);

    public static string GetAddonText(string name, int index) => Marshal.PtrToStringUTF8((nint)TextNode(name, index)->Text) ?? string.Empty;

    public static bool WorldToScreen(Vector3 world, out Vector2 screen)
    {
        screen = CameraCentre + new Vector2(world.X, world.Z - world.Y) * CameraScale;
        return true;
    }

    /// <summary>Empties the game: no objects, targets, addons, prompt, markers, requests or rows.</summary>
    public static void Reset()
    {
        Objects.Clear();
        LocalPlayer = null;
        TerritoryType = 0;
        Target = FocusTarget = null;
        Addons.Clear();
        YesNoPrompt = null;
        YesNoAnswers.Clear();
        Requests.Clear();
        RowsByKey.Clear();
        *MarkingController.Instance() = default;
    }
}

/// <summary>A player character in the object table, with its character data in unmanaged memory at Address.</summary>
public sealed unsafe class Player : IPlayerCharacter
{
    private static ulong _nextObjectId = 0x10000001;

    public Player(ulong contentId, string name, byte pvpTeam = 0, uint classJob = 0, uint homeWorld = 0)
    {
        Address = (nint)NativeMemory.AllocZeroed((nuint)sizeof(CharacterStruct));
        ((CharacterStruct*)Address)->ContentId = contentId;
        PvPTeam = pvpTeam;
        Name = name;
        ClassJob = new RowRef<ClassJob>(classJob);
        HomeWorld = new RowRef<World>(homeWorld);
        GameObjectId = _nextObjectId++;
    }

    public byte PvPTeam
    {
        get => ((CharacterStruct*)Address)->PvPTeam;
        set => ((CharacterStruct*)Address)->PvPTeam = value;
    }

    public SeString Name { get; set; }
    public ulong GameObjectId { get; }
    public nint Address { get; }
    public ObjectKind ObjectKind => ObjectKind.Player;
    public Vector3 Position { get; set; }
    public float Rotation { get; set; }
    public bool IsDead { get; set; }
    public uint CurrentHp { get; set; } = 10000;
    public RowRef<ClassJob> ClassJob { get; set; }
    public RowRef<World> HomeWorld { get; set; }
    public List<Dalamud.Game.ClientState.Statuses.Status> Statuses { get; } = new();
    public IEnumerable<Dalamud.Game.ClientState.Statuses.Status> StatusList => Statuses;
    public bool IsCasting => CastActionId != 0;
    public uint CastActionId { get; set; }
}
