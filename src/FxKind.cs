/*
 * Enumerates four kinds: punch, serious, barrage hit, barrage final.
 */
namespace SaitamaMod
{
    public enum FxKind
    {
        Punch,
        Serious,
        BarrageHit,
        BarrageFinal
    }
}
