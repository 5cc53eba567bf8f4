/*
 * Checks whether a save's dialogue can be rebuilt against the current scene with
 * AdvReplay.TryBuild, returning null on success or a message with the reason.
 */
#nullable enable


namespace Pocket
{
    /// <summary>
    /// セーブの会話が現行のシナリオで復元できるかを先に検証する。
    /// </summary>
    public static class SaveCompatibility
    {
        public static string? ValidateDialogue(AdvScene scene, AdvSaveData save)
        {
            string issue;
            AdvRestoreResult _;
            return AdvReplay.TryBuild(scene, save, out _, out issue, false)
                ? null
                : $"セーブの会話を復元できません: {issue}";
        }
    }
}
