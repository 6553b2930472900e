/*
 * Stand-in for FFXIVClientStructs, the game's memory layouts. These structs live in unmanaged
 * memory that StandIn.Game allocates: the marking controller with its 17 head-marker slots and 8
 * waymarks, the map, inspect and adventurer-plate agents, the addon (atk) structures that hold a window's position, scale and
 * text nodes, and the character data at each player's address.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    public struct MarkerObject
    {
        public ulong ObjectId;
    }

    public struct FieldMarker
    {
        public Vector3 Position;
        public bool Active;
        /// <summary>True when placed only on this client, false when sent to the server.</summary>
        public bool Local;
    }

    [InlineArray(17)]
    public struct MarkerArray
    {
        private MarkerObject _element;
    }

    [InlineArray(8)]
    public struct FieldMarkerArray
    {
        private FieldMarker _element;
    }

    public unsafe struct MarkingController
    {
        private static MarkingController* _instance;

        public MarkerArray Markers;
        public FieldMarkerArray FieldMarkers;

        public static MarkingController* Instance()
        {
            if (_instance == null)
            {
                _instance = (MarkingController*)NativeMemory.AllocZeroed((nuint)sizeof(MarkingController));
            }

            return _instance;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent
{
    /// <summary>
    /// The map agent: the shown map's size factor (percent) and offset. A world point (x, z) lies
    /// at ((x, z) + offset) * factor / 100 texture pixels from the map's centre.
    /// </summary>
    public unsafe struct AgentMap
    {
        private static AgentMap* _instance;

        public short SelectedMapSizeFactor;
        public short SelectedOffsetX;
        public short SelectedOffsetY;

        public static AgentMap* Instance()
        {
            if (_instance == null)
            {
                _instance = (AgentMap*)NativeMemory.AllocZeroed((nuint)sizeof(AgentMap));
            }

            return _instance;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent
{
    /// <summary>The game's inspect window; the stand-in game records the request.</summary>
    public struct AgentInspect
    {
        private static AgentInspect _instance;

        public static unsafe AgentInspect* Instance() => (AgentInspect*)Unsafe.AsPointer(ref _instance);

        public void ExamineCharacter(uint entityId) => StandIn.Game.Requests.Add($"Inspect {entityId}");
    }

    /// <summary>The game's adventurer plate window; the stand-in game records the request.</summary>
    public struct AgentCharaCard
    {
        private static AgentCharaCard _instance;

        public static unsafe AgentCharaCard* Instance() => (AgentCharaCard*)Unsafe.AsPointer(ref _instance);

        public void OpenCharaCard(uint entityId) => StandIn.Game.Requests.Add($"AdventurerPlate {entityId}");
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Character
    {
        public ulong ContentId;
        /// <summary>0 for none, else the PvP team (1 to 3).</summary>
        public byte PvPTeam;
    }
}

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public enum NodeType : ushort
    {
        Res = 1,
        Text = 3,
    }

    public unsafe struct CStringPointer
    {
        public byte* Value;
    }

    public unsafe struct AtkResNode
    {
        public NodeType Type;

        public AtkTextNode* GetAsAtkTextNode() => Type == NodeType.Text ? (AtkTextNode*)Unsafe.AsPointer(ref this) : null;
    }

    public unsafe struct AtkTextNode
    {
        public AtkResNode AtkResNode;
        public byte* Text;

        public CStringPointer GetText() => new() { Value = Text };

        public void SetText(string text)
        {
            if (Text != null) Marshal.FreeCoTaskMem((nint)Text);
            Text = (byte*)Marshal.StringToCoTaskMemUTF8(text);
        }
    }

    public unsafe struct AtkUldManager
    {
        public AtkResNode** NodeList;
        public ushort NodeListCount;
    }

    public struct AtkUnitBase
    {
        public bool IsVisible;
        public AtkUldManager UldManager;
        /// <summary>Screen position of the window's top-left corner, its unscaled size, and its scale.</summary>
        public short X;
        public short Y;
        public ushort Width;
        public ushort Height;
        public float Scale;
    }
}
