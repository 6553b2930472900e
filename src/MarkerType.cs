/*
 * The enums the plugin's data uses: the 17 head markers in the marker panel's table order, the
 * three PvP factions (阵营类型, with 未知 for no faction) and the five Battle High levels (战意等级).
 */
namespace IxtaRel
{
    public enum MarkerType
    {
        Attack1,
        Attack2,
        Attack3,
        Attack4,
        Attack5,
        Attack6,
        Attack7,
        Attack8,
        Bind1,
        Bind2,
        Bind3,
        Ignore1,
        Ignore2,
        Square,
        Circle,
        Cross,
        Triangle,
    }

    public enum 阵营类型
    {
        未知,
        黑涡团,
        双蛇党,
        恒辉队,
    }

    public enum 战意等级
    {
        战意0,
        战意1,
        战意2,
        战意3,
        战意4,
        战意5,
    }
}
