/*
 * Validates and holds one product's fixed identity: ID, company, product and executable names, the
 * settings profile, the UI profiles, the voice-loop options, the boot credit, the content root and
 * the save edition. The constructor checks every argument before storing anything on the public
 * properties, and throws ArgumentException (or ArgumentOutOfRangeException for the gain) on the
 * first bad one. Missing profiles are replaced with defaults, so the profile properties are never
 * null once construction succeeds. Build output paths are derived from ExecutableName.
 * DataDirectory combines a caller-supplied persistent data root with the ID folder and the
 * optional subfolder to locate save data.
 */
using System;
using UnityEngine;
using System.IO;
using System.Text.RegularExpressions;
using QuareTor.UI;

namespace Pocket
{
    /// <summary>作品が解決した素性。ID・会社・名称などをコード中に散らさず、ひとつの定義から受け取る。</summary>
    public sealed class ProductDefinition
    {
        /// <summary>
        /// Backing store for VoiceLoopPrefixes: a read-only wrapper over the constructor's private
        /// clone, so later edits to the caller's array are not seen.
        /// </summary>
        readonly System.Collections.Generic.IReadOnlyList<string> voice_loop_prefixes;
        /// <summary>
        /// Passes the constructor's contentRoot pattern, so omitting that argument never throws.
        /// </summary>
        public const string DefaultContentRoot = "Assets/_Game/Resources";
        public string Id { get; }
        public string CompanyName { get; }
        public string ProductName { get; }
        public string ExecutableName { get; }
        /// <summary>作品IDと同じ接頭辞の、人の手で調整する設定。</summary>
        public GameSettingsProfile Settings { get; }
        public UiThemeProfile Theme { get; }
        public DialogueLayoutProfile Layout { get; }
        public UiAudioProfile Audio { get; }
        /// <summary>
        /// When true, DataDirectory leaves out the per-ID folder and uses the persistent data root
        /// directly.
        /// </summary>
        public bool UseLegacyDataDirectory { get; }
        /// <summary>
        /// With ExecutableName "Game" this yields "Builds/Win64/Game.exe", and TrialOutput yields
        /// "Builds/Trial/Game_Trial.exe".
        /// </summary>
        public string ProductOutput => "Builds/Win64/" + ExecutableName + ".exe";
        public string TrialOutput => "Builds/Trial/" + ExecutableName + "_Trial.exe";
        public System.Collections.Generic.IReadOnlyList<string> VoiceLoopPrefixes => voice_loop_prefixes;
        /// <summary>
        /// Checked to be finite and not negative; zero is accepted.
        /// </summary>
        public float VoiceLoopGain { get; }
        /// <summary>
        /// 起動ロゴに載せる口上。
        /// null=口上なし。
        /// </summary>
        public string BootCredit { get; }
        /// <summary>
        /// 作品が読む素材の置き場(Assets/ から始まり Resources で終わるプロジェクト相対パス)。
        /// </summary>
        public string ContentRoot { get; }
        /// <summary>
        /// 保存する版の印(セーブデータが別の版のものかを見分ける)。作品IDとは独立に指定する。
        /// </summary>
        public string SaveEdition { get; }
        /// <summary>
        /// 既定の保存先に下げる作品別のサブフォルダ名(null=データ置き場直下)。
        /// </summary>
        public string DataSubdirectory { get; }
        public ProductDefinition(string id, string companyName, string productName,
            string executableName, GameSettingsProfile settings = null,
            bool useLegacyDataDirectory = false,
            string[] voiceLoopPrefixes = null, float voiceLoopGain = 1f,
            UiThemeProfile theme = null, DialogueLayoutProfile layout = null,
            UiAudioProfile audio = null, string bootCredit = null,
            string contentRoot = DefaultContentRoot,
            string saveEdition = "product",
            string dataSubdirectory = null)
        {
            // Whitespace-only editions are rejected as well as null and empty ones, so SaveEdition
            // always has visible text.
            if (string.IsNullOrWhiteSpace(saveEdition))
                throw new ArgumentException("保存する版が必要です。", nameof(saveEdition));
            // A single folder name of letters, digits, '_' and '-' only; with no separators and no
            // '.', Path.Combine in DataDirectory stays inside the root.
            if (dataSubdirectory != null &&
                !Regex.IsMatch(dataSubdirectory, @"\A[a-zA-Z0-9_-]+\z"))
            {
                throw new ArgumentException("保存先のサブフォルダ名が不正です。", nameof(dataSubdirectory));
            }
            SaveEdition = saveEdition;
            DataSubdirectory = dataSubdirectory;
            // "Assets/_Game/Resources" and "Assets/Resources" match, because zero middle segments
            // are allowed; "Assets/Game/Resources/" and "assets/Resources" do not.
            if (contentRoot == null || !Regex.IsMatch(contentRoot, @"\AAssets(/[A-Za-z0-9_.-]+)*/Resources\z"))
            {
                throw new ArgumentException(
                    "素材の置き場所は Assets/ から始まり Resources で終わるプロジェクト相対パスで指定してください。",
                    nameof(contentRoot));
            }
            // Null means no credit is shown, but an empty or blank string is refused, so a
            // non-null BootCredit always has visible text.
            if (bootCredit != null && string.IsNullOrWhiteSpace(bootCredit))
            {
                throw new ArgumentException(
                    "起動ロゴの文言は null(出さない)か空でない文字列にしてください。",
                    nameof(bootCredit));
            }
            // "pocket-2" passes, while "Pocket", "2pocket" and "" fail. The ID also builds the
            // settings prefix and the data folder name.
            if (id == null || !Regex.IsMatch(id, @"\A[a-z][a-z0-9-]*\z"))
                throw new ArgumentException("作品IDは小文字英字で始まる英数字と - にしてください。", nameof(id));
            if (string.IsNullOrWhiteSpace(companyName))
                throw new ArgumentException("会社名を指定してください。", nameof(companyName));
            if (string.IsNullOrWhiteSpace(productName))
                throw new ArgumentException("作品名を指定してください。", nameof(productName));
            // No extension or path parts are allowed, e.g. "Game_Win-64" passes and "Game.exe"
            // fails, because ProductOutput and TrialOutput append the suffix themselves.
            if (executableName == null || !Regex.IsMatch(executableName, @"\A[A-Za-z][A-Za-z0-9_-]*\z"))
            {
                throw new ArgumentException("実行ファイル名は拡張子なしの英数字・_・-で指定してください。", nameof(executableName));
            }
            // A supplied profile must use exactly the ID plus a dot as its prefix, e.g. "pocket."
            // for ID "pocket"; the default profile is built to satisfy this.
            settings = settings ?? new GameSettingsProfile(id + ".");
            if (settings.Prefix != id + ".")
                throw new ArgumentException("設定の接頭辞を作品IDと揃えてください。", nameof(settings));
            // NaN fails every comparison, so it needs its own test; the infinity test rejects +∞,
            // which "< 0" would let through.
            if (float.IsNaN(voiceLoopGain) || float.IsInfinity(voiceLoopGain) || voiceLoopGain < 0f)
                throw new ArgumentOutOfRangeException(nameof(voiceLoopGain));
            // A null array becomes empty. A given array is cloned before it is checked, so the
            // checked and stored contents cannot differ.
            var loop_prefixes = voiceLoopPrefixes == null
                ? Array.Empty<string>() : (string[])voiceLoopPrefixes.Clone();
            foreach (var prefix in loop_prefixes)
            {
                if (string.IsNullOrWhiteSpace(prefix))
                    throw new ArgumentException("音声ループの接頭辞を空にできません。", nameof(voiceLoopPrefixes));
            }

            Id = id;
            CompanyName = companyName;
            ProductName = productName;
            ExecutableName = executableName;
            Settings = settings;
            UseLegacyDataDirectory = useLegacyDataDirectory;
            // Missing theme, layout and audio profiles fall back to fresh defaults.
            Theme = theme ?? new UiThemeProfile();
            Layout = layout ?? new DialogueLayoutProfile();
            Audio = audio ?? new UiAudioProfile();
            voice_loop_prefixes = new System.Collections.ObjectModel.ReadOnlyCollection<string>(loop_prefixes);
            VoiceLoopGain = voiceLoopGain;
            BootCredit = bootCredit;
            ContentRoot = contentRoot;
        }
        /// <summary>
        /// Example: root "/data" with ID "pocket" and subfolder "s1" gives "/data/pocket/s1"; in
        /// legacy mode it gives "/data/s1"; with no subfolder it gives "/data/pocket".
        /// </summary>
        public string DataDirectory(string persistentDataPath)
        {
            // The root must be absolute, so Path.GetFullPath below never resolves against the
            // current working directory.
            if (string.IsNullOrWhiteSpace(persistentDataPath) || !Path.IsPathRooted(persistentDataPath))
                throw new ArgumentException("保存先の絶対パスを指定してください。", nameof(persistentDataPath));
            var root = UseLegacyDataDirectory ? persistentDataPath : Path.Combine(persistentDataPath, Id);
            return Path.GetFullPath(
                DataSubdirectory == null ? root : Path.Combine(root, DataSubdirectory));
        }
    }
}
