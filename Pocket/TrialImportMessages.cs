/*
 * Builds the player-facing error text for a trial save import, including the case where the save
 * was copied but its read history was not.
 */
namespace Pocket
{
    internal static class TrialImportMessages
    {
        internal static string Error(TrialSaveImport.ImportResult result)
        {
            if (!result.ReadHistoryPending) return result.Error;
            return "セーブ " + result.Destination + " は取り込みましたが、既読情報を保存できませんでした。既読情報の保存を再試行してください。";
        }
    }
}
