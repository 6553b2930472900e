/*
 * Plain data for one status effect: its name, status and icon IDs, stack count and remaining time.
 */
namespace IxtaRel
{
    public class BuffInfo
    {
        public string Name { get; set; } = string.Empty;

        public uint StatusId { get; set; }

        public uint IconId { get; set; }

        public int StackCount { get; set; }

        public float RemainingTime { get; set; }
    }
}
