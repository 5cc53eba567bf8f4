/*
 * Builds the (keys, action) rows shown in the controls help: one set for reading and one for
 * menus, each in a touch variant and a keyboard-and-mouse variant. Every call returns a new array.
 */
namespace QuareTor.UI
{
    /// <summary>
    /// 操作説明の行（キー, できること）。UiInput の割り当てと揃える。
    /// </summary>
    public static class UiInputHelp
    {
        /// <summary>よみすすめの操作。voiceEnabled が false ならボイスの行を出さない。</summary>
        public static (string keys, string does)[] Reading(bool touch, bool voiceEnabled)
        {
            // ボイスの行は最後に置く
            var rows = touch
                ? new[] { ("タップ", "文章を進める"), ("長押し", "早送り"), ("二本指でタップ", "UIを隠す／戻す"),
                    ("スワイプ", "会話ログを開く"), ("「もう一度きく」", "ボイスをもう一度きく") }
                : new[]
                {
                    ("Enter / Space / クリック", "文章を進める"),
                    ("Ctrl（押している間）", "早送り"),
                    ("A", "オート"),
                    ("H", "UIを隠す／戻す"),
                    ("C", "CGの表示を切り替える"),
                    ("ホイール上", "会話ログを開く"),
                    ("1～9", "選択肢を選ぶ"),
                    ("R", "ボイスをもう一度きく"),
                };
            // The range drops the last row, which is the voice row in both arrays, so that row has
            // to stay last.
            return voiceEnabled ? rows : rows[..^1];
        }

        /// <summary>メニューや画面の操作。</summary>
        public static (string keys, string does)[] System(bool touch)
        {
            if (touch)
                return new[] { ("メニューボタン", "メニューを開く"), ("タップ", "決定") };
            return new[]
            {
                ("Esc", "メニューを開く／戻る"),
                ("↑ ↓ ← →", "項目を選ぶ"),
                ("Enter / Space", "決定"),
                ("PageUp / PageDown", "ページを送る"),
                ("Home / End", "先頭／末尾へ"),
            };
        }
    }
}
