using System;

namespace QuareTor.UI
{
    /// <summary>
    /// 利用者設定の保存キーの接頭辞。作品 ID + "." にする。
    /// </summary>
    public sealed class GameSettingsProfile
    {
        public string Prefix { get; }

        /// <summary>
        /// Keys absent under Prefix are read once from this older prefix, then kept under Prefix.
        /// Null means none.
        /// </summary>
        public string LegacyPrefix { get; }

        public GameSettingsProfile(string prefix, string legacyPrefix = null)
        {
            if (string.IsNullOrEmpty(prefix)) throw new ArgumentException("設定の接頭辞を指定してください。", nameof(prefix));
            Prefix = prefix;
            LegacyPrefix = legacyPrefix;
        }
    }
}
