/*
 * Mutable data for one seen player: ID, name, 阵营, job, 战意等级, server, position, live object, status
 * list and current marker. MarkerPanel copies CID, Name and ServerName into a marker row.
 */
using System.Numerics;
using Dalamud.Game.ClientState.Objects.SubKinds;

namespace IxtaRel
{
    public class PlayerInfo
    {
        /// <summary>
        /// This is the key MarkerPanel stores and then matches against PlayersByCID.
        /// </summary>
        public ulong CID { get; set; }

        public string Name { get; set; } = string.Empty;

        public 阵营类型 阵营 { get; set; }

        public uint ClassJobId { get; set; }

        public string ClassJobName { get; set; } = string.Empty;

        public 战意等级 战意等级 { get; set; }

        public string ServerName { get; set; } = string.Empty;

        public Vector3 Position { get; set; } = Vector3.Zero;

        public IPlayerCharacter? Object { get; set; }

        public List<BuffInfo> Buffs { get; set; } = new();

        public MarkerType? CurrentMarker { get; set; }

        public bool IsHostile { get; set; }

        public long LastSeenTick { get; set; }
    }
}
