/*
 * Stand-in for the Lumina game-data library: the sheet rows the plug-in reads, and RowRef, which
 * looks a row up in the stand-in game's data (StandIn.Game.Rows) when it is read.
 */
namespace Lumina.Excel
{
    public interface IExcelRow
    {
        uint RowId { get; }
    }

    public readonly record struct RowRef<T>(uint RowId) where T : struct, IExcelRow
    {
        public bool IsValid => StandIn.Game.TryGetRow<T>(RowId, out _);

        public T Value => StandIn.Game.TryGetRow<T>(RowId, out var row) ? row : throw new InvalidOperationException($"no {typeof(T).Name} row {RowId}");
    }
}

namespace Lumina.Excel.Sheets
{
    public readonly record struct ClassJob(uint RowId, string Name, string NameFemale) : IExcelRow;

    public readonly record struct World(uint RowId, string Name) : IExcelRow;

    public readonly record struct Status(uint RowId, string Name, uint Icon) : IExcelRow;

    public readonly record struct Action(uint RowId, string Name, ushort Icon) : IExcelRow;
}
