/*
 * Queues target-marker requests by player content id so they can be applied once the player
 * resolves to a live game object. Persistent jobs re-apply a mark or a clear whenever the game
 * state drifts. RequestMark and RequestClear act at once when the player is present and nothing is
 * pending; otherwise they record a QuickJob. Update must run regularly: it fires pending jobs that
 * now resolve and re-sends persistent jobs at most once per 500 ms each. Both paths defer to the
 * plugin's MarkerPanel while it is active, skipping players it manages and marker types it blocks.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using OmenTools;

namespace IxtaRel;

public sealed class QuickMarkerService
{
    /// <summary>
    /// One-shot request. The request methods keep Mark and Clear mutually exclusive, and Clear wins
    /// wherever both are read.
    /// </summary>
    private sealed class QuickJob
    {
        public MarkerType? Mark;

        public bool Clear;
    }

    /// <summary>
    /// Standing request that every Update checks again. A job with neither Mark nor Clear set, as
    /// TogglePersistent creates, is kept but sends nothing. LastSentTick starts at 0, so the first
    /// eligible Update sends at once.
    /// </summary>
    private sealed class PersistentJob
    {
        public MarkerType? Mark;

        public bool Clear;

        public long LastSentTick;
    }

    /// <summary>
    /// Marker choices for a menu, each with a display label and a game icon id. The order differs
    /// from the slot order in MarkerCommands.
    /// </summary>
    public static readonly (MarkerType Type, string Label, uint Icon)[] MenuMarkers = new (MarkerType, string, uint)[17]
    {
        (MarkerType.Attack1, "攻击1", 61201u),
        (MarkerType.Attack2, "攻击2", 61202u),
        (MarkerType.Attack3, "攻击3", 61203u),
        (MarkerType.Attack4, "攻击4", 61204u),
        (MarkerType.Attack5, "攻击5", 61205u),
        (MarkerType.Attack6, "攻击6", 61206u),
        (MarkerType.Attack7, "攻击7", 61207u),
        (MarkerType.Attack8, "攻击8", 61208u),
        (MarkerType.Bind1, "锁链1", 61211u),
        (MarkerType.Bind2, "锁链2", 61212u),
        (MarkerType.Bind3, "锁链3", 61213u),
        (MarkerType.Ignore1, "禁止1", 61221u),
        (MarkerType.Ignore2, "禁止2", 61222u),
        (MarkerType.Square, "方块", 61231u),
        (MarkerType.Circle, "圆圈", 61232u),
        (MarkerType.Cross, "十字", 61233u),
        (MarkerType.Triangle, "三角", 61234u)
    };

    private const int PersistentCooldownMs = 500;

    private readonly IxtaRel _plugin;

    /// <summary>
    /// Pending one-shot jobs by content id; an entry stays until its player resolves and it is not
    /// suppressed.
    /// </summary>
    private readonly Dictionary<ulong, QuickJob> _pending = new();

    /// <summary>
    /// Persistent jobs by content id; only TogglePersistent and Reset remove entries.
    /// </summary>
    private readonly Dictionary<ulong, PersistentJob> _persistent = new();

    /// <summary>
    /// Reused list of fired keys, removed after the loop because the dictionary cannot change while
    /// it is being enumerated.
    /// </summary>
    private readonly List<ulong> _fireScratch = new();

    public QuickMarkerService(IxtaRel plugin)
    {
        _plugin = plugin;
    }

    public bool IsMarkPending(ulong cid, MarkerType type)
    {
        if (_pending.TryGetValue(cid, out var value))
        {
            // A mark must be set, so a clear-only job never matches any type.
            return value.Mark == type;
        }
        return false;
    }

    public bool IsClearPending(ulong cid)
    {
        return _pending.TryGetValue(cid, out var value) && value.Clear;
    }

    public bool IsPersistentOn(ulong cid)
    {
        return _persistent.ContainsKey(cid);
    }

    public bool IsPersistentMark(ulong cid, MarkerType type)
    {
        if (_persistent.TryGetValue(cid, out var value))
        {
            return value.Mark == type;
        }
        return false;
    }

    public bool IsPersistentClear(ulong cid)
    {
        return _persistent.TryGetValue(cid, out var value) && value.Clear;
    }

    public void TogglePersistent(ulong cid)
    {
        // Toggling off discards the job along with its mark or clear. Toggling on starts an empty
        // job that does nothing until SetPersistentMark or SetPersistentClear fills it.
        if (!_persistent.Remove(cid))
        {
            _persistent[cid] = new PersistentJob();
        }
    }

    public void SetPersistentMark(ulong cid, MarkerType type)
    {
        if (!_persistent.TryGetValue(cid, out var value))
        {
            value = new PersistentJob();
        }
        value.Mark = type;
        value.Clear = false;
        _persistent[cid] = value;
        // Any one-shot request for the same player is dropped, so the two mechanisms do not
        // compete over that player's marker.
        _pending.Remove(cid);
    }

    public void SetPersistentClear(ulong cid)
    {
        if (!_persistent.TryGetValue(cid, out var value))
        {
            value = new PersistentJob();
        }
        value.Clear = true;
        value.Mark = null;
        _persistent[cid] = value;
        _pending.Remove(cid);
    }

    public void RequestMark(ulong cid, MarkerType type)
    {
        // A pending job means the player was unresolved or suppressed, so the request edits that
        // job instead of firing. Repeating the same pending mark cancels it like a toggle; a
        // different mark replaces it and drops a pending clear.
        if (_pending.TryGetValue(cid, out var value))
        {
            if (value.Mark == type)
            {
                _pending.Remove(cid);
            }
            else
            {
                value.Mark = type;
                value.Clear = false;
            }
        }
        else if (TryGetObjectId(cid, out var objectId))
        {
            // This immediate path sends without a cooldown and without the MarkerPanel suppression
            // check that Update applies.
            MarkerCommands.PlaceMarkIfNeeded(objectId, MarkerCommands.GetSlot(type));
        }
        else
        {
            GetOrCreateJob(cid).Mark = type;
        }
    }

    public void RequestClear(ulong cid)
    {
        // Same toggle rule for clears: a second clear while one is pending cancels it; otherwise
        // the pending mark gives way to the clear.
        if (_pending.TryGetValue(cid, out var value))
        {
            if (value.Clear)
            {
                _pending.Remove(cid);
            }
            else
            {
                value.Clear = true;
                value.Mark = null;
            }
        }
        else if (TryGetObjectId(cid, out var objectId))
        {
            MarkerCommands.ClearMarksOn(objectId);
        }
        else
        {
            GetOrCreateJob(cid).Clear = true;
        }
    }

    public void Update()
    {
        UpdatePending();
        UpdatePersistent();
    }

    private void UpdatePending()
    {
        if (_pending.Count == 0)
        {
            return;
        }
        _fireScratch.Clear();
        foreach (var (cid, value) in _pending)
        {
            if (!TryGetObjectId(cid, out var objectId))
            {
                continue;
            }

            // Clears are checked with no marker type, so only the target-managed rule can suppress
            // them; marks are also checked against blocked types.
            if (IsSuppressed(cid, value.Clear ? null : value.Mark))
            {
                // Unresolved or suppressed jobs stay in _pending and are retried on the next
                // Update.
                continue;
            }
            if (value.Clear)
            {
                MarkerCommands.ClearMarksOn(objectId);
            }
            else if (value.Mark is { } type)
            {
                MarkerCommands.PlaceMarkIfNeeded(objectId, MarkerCommands.GetSlot(type));
            }
            // A job is removed after a single attempt, even when the command changed nothing,
            // because the send result is never observed.
            _fireScratch.Add(cid);
        }
        foreach (var cid in _fireScratch)
        {
            _pending.Remove(cid);
        }
        _fireScratch.Clear();
    }

    private void UpdatePersistent()
    {
        if (_persistent.Count == 0)
        {
            return;
        }
        long tickCount = Environment.TickCount64;
        foreach (var (cid, value) in _persistent)
        {
            if (!value.Clear && !value.Mark.HasValue)
            {
                continue;
            }
            // The throttle counts from the last send, not the last check. A job whose state
            // already matches never advances LastSentTick, so later drift is corrected on the next
            // Update. Example: sent at 1000 and checked at 1300 means wait; at 1500, 1500 - 1000 =
            // 500 ≥ 500, so it is eligible.
            if (tickCount - value.LastSentTick >= PersistentCooldownMs)
            {
                if (TryGetObjectId(cid, out var objectId))
                {
                    if (IsSuppressed(cid, value.Clear ? null : value.Mark))
                    {
                        continue;
                    }
                    uint? occupiedSlot = MarkerCommands.GetOccupiedSlot(objectId);
                    // For a clear, a command goes out only while the object still holds a slot.
                    if (value.Clear)
                    {
                        if (occupiedSlot is { } slot)
                        {
                            MarkerCommands.SendSetMarker(objectId, slot);
                            value.LastSentTick = tickCount;
                        }
                        continue;
                    }
                    // Sends when the object is unmarked or sits in a different slot; an object
                    // already in the wanted slot is left alone.
                    if (occupiedSlot != MarkerCommands.GetSlot(value.Mark.Value))
                    {
                        MarkerCommands.SendSetMarker(objectId, MarkerCommands.GetSlot(value.Mark.Value));
                        value.LastSentTick = tickCount;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops every job without sending anything, so markers already placed stay where they are.
    /// </summary>
    public void Reset()
    {
        _pending.Clear();
        _persistent.Clear();
    }

    /// <summary>
    /// Suppression applies only while the MarkerPanel is active. Players it manages are then always
    /// skipped, and for marks, blocked marker types are skipped too.
    /// </summary>
    private bool IsSuppressed(ulong cid, MarkerType? mark)
    {
        MarkerPanel markerPanel = _plugin.MarkerPanel;
        if (!markerPanel.IsActive)
        {
            return false;
        }
        if (markerPanel.IsTargetManaged(cid))
        {
            return true;
        }
        if (mark is { } type && markerPanel.IsMarkerTypeBlocked(type))
        {
            return true;
        }
        return false;
    }

    private QuickJob GetOrCreateJob(ulong cid)
    {
        if (!_pending.TryGetValue(cid, out var value))
        {
            value = new QuickJob();
            _pending[cid] = value;
        }
        return value;
    }

    private bool TryGetObjectId(ulong cid, out ulong objectId)
    {
        // Dead players do not resolve, so their jobs wait. If reading IsDead throws, the player is
        // treated as alive.
        if (_plugin.PlayerManager.PlayersByCID.TryGetValue(cid, out var value))
        {
            IPlayerCharacter? obj = value.Object;
            if (obj != null && obj.Address != IntPtr.Zero && obj.GameObjectId != 0)
            {
                try
                {
                    if (obj.IsDead)
                    {
                        objectId = 0uL;
                        return false;
                    }
                }
                catch
                {
                }
                objectId = obj.GameObjectId;
                return true;
            }
        }
        objectId = 0uL;
        return false;
    }
}
