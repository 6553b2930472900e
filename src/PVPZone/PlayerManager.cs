/*
 * Tracks the players around the local player. A territory change decides whether this is one of
 * the PvP maps the plugin serves and empties the list. Update, run every frame in a PvP zone or
 * with EnableOnAllMaps, turns every player character in the object table but the local player
 * into a PlayerInfo keyed by content id: name, 阵营 from the PvP team, job, server, position, live
 * object, statuses, 战意等级 from the Battle High statuses and the head marker its object holds.
 * A player who leaves the table keeps its entry without a live object until
 * PlayerAutoCleanupIntervalMinutes pass unseen. PlayerListVersion moves on whenever the list
 * changes its members, so windows know when to regroup.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using CharacterStruct = FFXIVClientStructs.FFXIV.Client.Game.Character.Character;

namespace IxtaRel.PVPZone;

/// <summary>
/// 玩家管理器
/// </summary>
public class PlayerManager : IDisposable
{
    private const uint BattleHigh1StatusId = 2131;
    private const uint BattleHigh2StatusId = 2132;
    private const uint BattleHigh3StatusId = 2133;
    private const uint BattleHigh4StatusId = 2134;
    private const uint BattleHigh5StatusId = 2135;

    private readonly IxtaRel _plugin;
    private readonly Dictionary<ulong, PlayerInfo> _playersByCID = new();
    private readonly HashSet<ulong> _seenScratch = new();

    public PlayerManager(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    public bool IsInPvpZone { get; private set; }

    /// <summary>
    /// True from entering a PvP zone until a scan finds the first player, so a window can show
    /// that it is still loading rather than empty.
    /// </summary>
    public bool IsInitialPvpScanPending { get; private set; }

    public uint PlayerListVersion { get; private set; }

    public IReadOnlyDictionary<ulong, PlayerInfo> PlayersByCID => _playersByCID;

    public IEnumerable<PlayerInfo> AllPlayers => _playersByCID.Values;

    public void OnTerritoryChanged(uint territoryId)
    {
        // The PvP maps the plugin serves are the ones TargetInfoModifier enables.
        IsInPvpZone = TargetInfoModifier.EnabledTerritoryIds.Contains(territoryId);
        IsInitialPvpScanPending = IsInPvpZone;
        Clear();
    }

    /// <summary>
    /// 清空玩家列表，下一次 Update 重新扫描
    /// </summary>
    public void Clear()
    {
        _playersByCID.Clear();
        PlayerListVersion++;
    }

    public unsafe void Update()
    {
        if (!IsInPvpZone && !_plugin.Config.EnableOnAllMaps)
            return;

        var now = Environment.TickCount64;
        var localPlayer = Service.ObjectTable.LocalPlayer;
        var local阵营 = localPlayer != null && localPlayer.Address != IntPtr.Zero
                          ? Get阵营(((CharacterStruct*)localPlayer.Address)->PvPTeam)
                          : 阵营类型.未知;
        var changed = false;
        _seenScratch.Clear();

        foreach (var obj in Service.ObjectTable)
        {
            if (obj is not IPlayerCharacter player || obj.Address == IntPtr.Zero)
                continue;
            if (localPlayer != null && player.GameObjectId == localPlayer.GameObjectId)
                continue;

            var character = (CharacterStruct*)player.Address;
            var cid = character->ContentId;
            if (cid == 0 || !_seenScratch.Add(cid))
                continue;

            if (!_playersByCID.TryGetValue(cid, out var info))
            {
                info = new PlayerInfo { CID = cid };
                _playersByCID[cid] = info;
                changed = true;
            }

            info.Name = player.Name.TextValue;
            info.阵营 = Get阵营(character->PvPTeam);
            info.ClassJobId = player.ClassJob.RowId;
            info.ClassJobName = player.ClassJob.IsValid ? player.ClassJob.Value.Name.ToString() : string.Empty;
            info.ServerName = player.HomeWorld.IsValid ? player.HomeWorld.Value.Name.ToString() : string.Empty;
            info.Position = player.Position;
            info.Object = player;
            ReadBuffs(player, info.Buffs);
            info.战意等级 = Get战意等级(info.Buffs);
            info.CurrentMarker = GetMarker(player.GameObjectId);
            info.IsHostile = info.阵营 != local阵营;
            info.LastSeenTick = now;
        }

        if (_seenScratch.Count > 0)
        {
            IsInitialPvpScanPending = false;
        }

        // Players out of the table lose their live object at once, and their entry once the
        // cleanup interval has passed since they were last seen.
        var cleanupMs = (long)(_plugin.Config.PlayerAutoCleanupIntervalMinutes * 60_000);
        foreach (var info in _playersByCID.Values.ToList())
        {
            if (_seenScratch.Contains(info.CID))
                continue;

            info.Object = null;
            if (now - info.LastSeenTick >= cleanupMs)
            {
                _playersByCID.Remove(info.CID);
                changed = true;
            }
        }

        if (changed)
        {
            PlayerListVersion++;
        }
    }

    private static 阵营类型 Get阵营(byte pvpTeam) => pvpTeam switch
    {
        1 => 阵营类型.黑涡团,
        2 => 阵营类型.双蛇党,
        3 => 阵营类型.恒辉队,
        _ => 阵营类型.未知,
    };

    /// <summary>
    /// Refills the player's status list in place, so the per-frame scan does not allocate a list.
    /// </summary>
    private static void ReadBuffs(IPlayerCharacter player, List<BuffInfo> buffs)
    {
        buffs.Clear();
        foreach (var status in player.StatusList)
        {
            if (status.StatusId == 0)
                continue;

            var row = status.GameData;
            buffs.Add(new BuffInfo
            {
                StatusId = status.StatusId,
                Name = row.IsValid ? row.Value.Name.ToString() : string.Empty,
                IconId = row.IsValid ? row.Value.Icon : 0,
                StackCount = status.Param,
                RemainingTime = status.RemainingTime,
            });
        }
    }

    private static 战意等级 Get战意等级(List<BuffInfo> buffs)
    {
        var level = 战意等级.战意0;
        foreach (var buff in buffs)
        {
            var buffLevel = buff.StatusId switch
            {
                BattleHigh1StatusId => 战意等级.战意1,
                BattleHigh2StatusId => 战意等级.战意2,
                BattleHigh3StatusId => 战意等级.战意3,
                BattleHigh4StatusId => 战意等级.战意4,
                BattleHigh5StatusId => 战意等级.战意5,
                _ => 战意等级.战意0,
            };
            if (buffLevel > level)
                level = buffLevel;
        }

        return level;
    }

    /// <summary>
    /// Maps the head-marker slot the object holds back to its MarkerType.
    /// </summary>
    private static MarkerType? GetMarker(ulong gameObjectId)
    {
        if (MarkerCommands.GetOccupiedSlot(gameObjectId) is not { } slot)
            return null;

        foreach (var type in Enum.GetValues<MarkerType>())
        {
            if (MarkerCommands.GetSlot(type) == slot)
                return type;
        }

        return null;
    }

    public void Dispose()
    {
        _playersByCID.Clear();
    }
}
