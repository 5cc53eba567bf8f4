/*
 * Lists the asset categories a scenario can reference, one member per kind.
 */
namespace Pocket
{
    /// <summary>シナリオで使うアセットの種別</summary>
    public enum ScenarioAssetKind
    {
        Bg,
        Bgm,
        Standee,
        Cg,
        Se,
        Loop,
        Voice
    }
}
