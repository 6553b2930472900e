/*
 * Places and clears the game's target markers by sending one complex execute command, and reads
 * the marking controller to learn which of its 17 slots an object holds. MarkerCommands holds the
 * stateless steps: a MarkerType maps to a slot index, the controller is scanned for the current
 * holder, and a command is sent only when the state would change. MarkerService sits above it for
 * PlayerInfo callers. It skips dead or unloaded players and throttles repeat actions with 500 ms
 * timestamps from Environment.TickCount64, kept per object and per marker type.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using OmenTools;
using OmenTools.Info.Game.Enums;
using OmenTools.OmenService;
using OmenTools.OmenService.Abstractions;

namespace IxtaRel;

public static class MarkerCommands
{
    /// <summary>
    /// Slot index for each MarkerType, matching positions 0 to 16 of MarkingController.Markers.
    /// Attack6 to Attack8 take slots 14 to 16, after Triangle, so slot numbers do not follow the
    /// attack numbers.
    /// </summary>
    private static readonly Dictionary<MarkerType, uint> SlotByType = new(17)
    {
        [MarkerType.Attack1] = 0,
        [MarkerType.Attack2] = 1,
        [MarkerType.Attack3] = 2,
        [MarkerType.Attack4] = 3,
        [MarkerType.Attack5] = 4,
        [MarkerType.Bind1] = 5,
        [MarkerType.Bind2] = 6,
        [MarkerType.Bind3] = 7,
        [MarkerType.Ignore1] = 8,
        [MarkerType.Ignore2] = 9,
        [MarkerType.Square] = 10,
        [MarkerType.Circle] = 11,
        [MarkerType.Cross] = 12,
        [MarkerType.Triangle] = 13,
        [MarkerType.Attack6] = 14,
        [MarkerType.Attack7] = 15,
        [MarkerType.Attack8] = 16
    };

    public static uint GetSlot(MarkerType type)
    {
        // Throws KeyNotFoundException for a MarkerType that is not in the table.
        return SlotByType[type];
    }

    public static void SendSetMarker(ulong objectId, uint slot)
    {
        // Any exception from the command manager is swallowed, so callers cannot tell a failed
        // send from a sent one. Every clear in these files also goes through this method,
        // resending the slot the object already holds.
        try
        {
            OmenServiceBase<ExecuteCommandManager>.Instance().ExecuteCommandComplex((ExecuteCommandComplexFlag)301, (long)objectId, slot, 0u, 0u, 0u);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first slot from 0 to 16 whose stored object id equals objectId. Returns null
    /// when no slot matches, when the controller is unavailable, or when reading throws.
    /// </summary>
    public static unsafe uint? GetOccupiedSlot(ulong objectId)
    {
        try
        {
            MarkingController* instance = MarkingController.Instance();
            if (instance == null)
            {
                return null;
            }
            for (uint i = 0u; i < 17; i++)
            {
                if (instance->Markers[(int)i].ObjectId == objectId)
                {
                    return i;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public static bool PlaceMarkIfNeeded(ulong objectId, uint slot)
    {
        // Example: an object already in slot 2 with slot 2 requested returns false and nothing is
        // sent; an object in slot 5 or unmarked gets the command for slot 2 and true is returned.
        if (GetOccupiedSlot(objectId) == slot)
        {
            return false;
        }
        SendSetMarker(objectId, slot);
        return true;
    }

    public static bool ClearMarksOn(ulong objectId)
    {
        // Clearing sends the object's current slot back through SendSetMarker; an object with no
        // marker returns false and nothing is sent.
        if (GetOccupiedSlot(objectId) is not { } slot)
        {
            return false;
        }
        SendSetMarker(objectId, slot);
        return true;
    }

    /// <summary>
    /// Returns the object id held in a slot. Returns 0 for a slot of 17 or more, a missing
    /// controller or a read failure, and ClearMarkerType treats 0 as an empty slot.
    /// </summary>
    public static unsafe ulong GetSlotObjectId(uint slot)
    {
        try
        {
            MarkingController* instance = MarkingController.Instance();
            if (instance == null || slot >= 17)
            {
                return 0uL;
            }
            return instance->Markers[(int)slot].ObjectId;
        }
        catch
        {
        }
        return 0uL;
    }
}

public class MarkerService
{
    private const int CooldownMs = 500;

    /// <summary>
    /// Tick of the last mark or clear actually sent, per game object id. MarkPlayer and
    /// ClearAllMarkersOnPlayer share it, so either one blocks the other on the same player for 500
    /// ms.
    /// </summary>
    private readonly Dictionary<ulong, long> _lastMarkTimes = new();

    /// <summary>
    /// Tick of the last clear per marker type, throttling ClearMarkerType separately from the
    /// per-player times.
    /// </summary>
    private readonly Dictionary<MarkerType, long> _lastClearTimes = new();

    public MarkerService(IxtaRel plugin)
    {
    }

    public void MarkPlayer(PlayerInfo player, MarkerType type)
    {
        if (!TryGetAliveObjectId(player, out var objectId) || IsCoolingDown(_lastMarkTimes, objectId))
        {
            return;
        }
        uint slot = MarkerCommands.GetSlot(type);
        // The timestamp is written only when a command goes out, so a request whose mark is
        // already in place does not start the cooldown.
        if (MarkerCommands.PlaceMarkIfNeeded(objectId, slot))
        {
            _lastMarkTimes[objectId] = Environment.TickCount64;
        }
    }

    public void ClearMarkerType(MarkerType type)
    {
        if (IsCoolingDown(_lastClearTimes, type))
        {
            return;
        }
        uint slot = MarkerCommands.GetSlot(type);
        // Clears through whoever holds the slot now, so the type is cleared even when the holder
        // is not a tracked player.
        ulong slotObjectId = MarkerCommands.GetSlotObjectId(slot);
        if (slotObjectId != 0)
        {
            MarkerCommands.SendSetMarker(slotObjectId, slot);
            _lastClearTimes[type] = Environment.TickCount64;
        }
    }

    public void ClearAllMarkersOnPlayer(PlayerInfo player)
    {
        if (!TryGetAliveObjectId(player, out var objectId) || IsCoolingDown(_lastMarkTimes, objectId))
        {
            return;
        }
        if (MarkerCommands.ClearMarksOn(objectId))
        {
            _lastMarkTimes[objectId] = Environment.TickCount64;
        }
    }

    private static bool TryGetAliveObjectId(PlayerInfo player, out ulong objectId)
    {
        IPlayerCharacter? obj = player.Object;
        // If reading IsDead throws, the player is treated as alive and its id is still returned; a
        // player confirmed dead falls through to the false result.
        if (obj != null && obj.Address != IntPtr.Zero && obj.GameObjectId != 0)
        {
            try
            {
                if (!obj.IsDead)
                {
                    objectId = obj.GameObjectId;
                    return true;
                }
            }
            catch
            {
                objectId = obj.GameObjectId;
                return true;
            }
        }
        objectId = 0uL;
        return false;
    }

    private static bool IsCoolingDown<T>(Dictionary<T, long> lastTimes, T key) where T : notnull
    {
        // True when the key was acted on less than 500 ms ago; a key never recorded is not cooling
        // down. Example: last time 10000 and now 10300 gives 300 < 500, so the call is skipped; at
        // 10500 it proceeds.
        return lastTimes.TryGetValue(key, out var value) && Environment.TickCount64 - value < CooldownMs;
    }
}
