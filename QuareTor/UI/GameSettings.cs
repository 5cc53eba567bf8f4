/*
 * Keeps user settings as static properties, read from FilePrefs under the profile's key prefix and
 * clamped into range on every read and write. Configure has to run before any read or write,
 * because it stores the profile that every key is built from, points FilePrefs at the data
 * directory and then calls Load. Each Set method clamps its argument, assigns the property and
 * writes that same value under the current prefix, saving the file at once. A read falls back to
 * the legacy prefix only when the current key is absent, and the next Set moves that value under
 * the current prefix.
 */
using QuareTor.Rendering;
using UnityEngine;

namespace QuareTor.UI
{
    /// <summary>
    /// 利用者設定。FilePrefs（settings.json）にプロファイルの接頭辞付きのキーで保存する。
    /// 設定を変える Set～ はその場で保存する。
    /// </summary>
    public static class GameSettings
    {
        /// <summary>自動送りの待ち時間の段階。段階が上がるほど長く待つ。</summary>
        public static readonly float[] AutoWaitScales = { 1f, 1.5f, 2f };

        /// <summary>文字の大きさの段階。0 が標準。</summary>
        public static readonly float[] ReadingScales = { 1f, 1.15f, 1.3f };
        /// <summary>
        /// The labels line up with ReadingScales by index, so index 1 is shown with the label at
        /// index 1 and scales text by 1.15.
        /// </summary>
        public static readonly string[] ReadingSizeLabels = { "標準", "大", "特大" };

        /// <summary>CG の表示方法の名前。CgDisplayMode の値の順。</summary>
        public static readonly string[] CgDisplayLabels = { "全画面", "画面に収める", "表示しない" };

        /// <summary>ライン SE を鳴らすときの音量倍率。</summary>
        public const float SeGain = 1f;

        // Set by Configure at product registration, before any setting is read from or written to the file.
        static GameSettingsProfile _profile;

        /// <summary>
        /// These initial values match the fallbacks that Load passes, so a fresh profile with no
        /// saved keys loads the same values the properties start with.
        /// </summary>
        public static float MasterVolume { get; private set; } = 1f;
        public static float BgmVolume { get; private set; } = 0.8f;
        public static float SeVolume { get; private set; } = 0.8f;
        public static float VoiceVolume { get; private set; } = 1f;
        public static bool VoiceEnabled { get; private set; } = true;
        /// <summary>文字送りの速さの倍率（1 が標準）。</summary>
        public static float TextSpeedScale { get; private set; } = 1f;
        public static int AutoWaitIndex { get; private set; }
        public static float WindowOpacity { get; private set; } = 0.85f;
        public static int ReadingSizeIndex { get; private set; }
        public static int CgDisplayIndex { get; private set; }
        public static bool ReduceUiMotion { get; private set; }
        /// <summary>光る演出の強さ（0..1）。</summary>
        public static float FlashScale { get; private set; } = 1f;
        public static bool DialogueAuto { get; private set; }

        /// <summary>
        /// The index stays in bounds because Load and SetAutoWaitIndex both clamp it to
        /// 0..Length-1. Index 0 gives 1 and index 2 gives 2.
        /// </summary>
        public static float AutoWaitScale => AutoWaitScales[AutoWaitIndex];
        public static float ReadingScale => ReadingScales[ReadingSizeIndex];
        /// <summary>
        /// The index is clamped to the count of CgDisplayLabels, so the cast yields 0, 1 or 2.
        /// </summary>
        public static CgDisplayMode CgDisplay => (CgDisplayMode)CgDisplayIndex;

        /// <summary>
        /// The base volume is multiplied by both sliders. Base 1 with master 1 and BGM 0.8 gives
        /// 0.8, and master 0.5 halves that to 0.4.
        /// </summary>
        public static float BgmScaled(float baseVolume) => baseVolume * MasterVolume * BgmVolume;
        public static float SeScaled(float baseVolume) => baseVolume * MasterVolume * SeVolume;
        /// <summary>
        /// Turning voice off returns 0 whatever the volumes are.
        /// </summary>
        public static float VoiceScaled(float baseVolume) => VoiceEnabled ? baseVolume * MasterVolume * VoiceVolume : 0f;

        /// <summary>保存先とキーの接頭辞を決めて読み直す。作品登録のたびに呼ばれる。</summary>
        public static void Configure(GameSettingsProfile profile, string dataDir)
        {
            // The profile has to be set and the directory configured before Load, because ReadKey
            // dereferences _profile and the reads must come from the new file.
            _profile = profile;
            FilePrefs.ConfigureDirectory(dataDir);
            Load();
        }

        /// <summary>保存済みの値を読み直す。範囲外の値は範囲に収める。</summary>
        public static void Load()
        {
            // GetFloat01 clamps, so a stored 1.4 loads as 1 and a stored -0.2 loads as 0.
            MasterVolume = GetFloat01("masterVolume", 1f);
            BgmVolume = GetFloat01("bgmVolume", 0.8f);
            SeVolume = GetFloat01("seVolume", 0.8f);
            VoiceVolume = GetFloat01("voiceVolume", 1f);
            // Booleans are stored as ints, and any nonzero stored value reads as true.
            VoiceEnabled = GetInt("voiceEnabled", 1) != 0;
            // Text speed is clamped to 0.25..4 rather than 0..1, so a stored 10 loads as 4.
            TextSpeedScale = Mathf.Clamp(GetFloat("textSpeed", 1f), 0.25f, 4f);
            AutoWaitIndex = Mathf.Clamp(GetInt("autoWait", 0), 0, AutoWaitScales.Length - 1);
            WindowOpacity = GetFloat01("windowOpacity", 0.85f);
            ReadingSizeIndex = Mathf.Clamp(GetInt("readingSize", 0), 0, ReadingScales.Length - 1);
            CgDisplayIndex = Mathf.Clamp(GetInt("cgDisplay", 0), 0, CgDisplayLabels.Length - 1);
            ReduceUiMotion = GetInt("reduceMotion", 0) != 0;
            FlashScale = GetFloat01("flashScale", 1f);
            DialogueAuto = GetInt("dialogueAuto", 0) != 0;
        }

        /// <summary>
        /// The assignment sits inside the argument, so the property and the file receive the same
        /// clamped number. SetMasterVolume(1.5f) stores 1, and every call rewrites the file through
        /// Save.
        /// </summary>
        public static void SetMasterVolume(float v) => SaveFloat("masterVolume", MasterVolume = Mathf.Clamp01(v));
        public static void SetBgmVolume(float v) => SaveFloat("bgmVolume", BgmVolume = Mathf.Clamp01(v));
        public static void SetSeVolume(float v) => SaveFloat("seVolume", SeVolume = Mathf.Clamp01(v));
        public static void SetVoiceVolume(float v) => SaveFloat("voiceVolume", VoiceVolume = Mathf.Clamp01(v));
        public static void SetVoiceEnabled(bool on) => SaveInt("voiceEnabled", (VoiceEnabled = on) ? 1 : 0);
        public static void SetTextSpeedScale(float v) => SaveFloat("textSpeed", TextSpeedScale = Mathf.Clamp(v, 0.25f, 4f));
        public static void SetAutoWaitIndex(int i) => SaveInt("autoWait", AutoWaitIndex = Mathf.Clamp(i, 0, AutoWaitScales.Length - 1));
        public static void SetWindowOpacity(float v) => SaveFloat("windowOpacity", WindowOpacity = Mathf.Clamp01(v));
        public static void SetReadingSizeIndex(int i) => SaveInt("readingSize", ReadingSizeIndex = Mathf.Clamp(i, 0, ReadingScales.Length - 1));
        public static void SetCgDisplayIndex(int i) => SaveInt("cgDisplay", CgDisplayIndex = Mathf.Clamp(i, 0, CgDisplayLabels.Length - 1));
        public static void SetReduceUiMotion(bool on) => SaveInt("reduceMotion", (ReduceUiMotion = on) ? 1 : 0);
        public static void SetFlashScale(float v) => SaveFloat("flashScale", FlashScale = Mathf.Clamp01(v));
        public static void SetDialogueAuto(bool on) => SaveInt("dialogueAuto", (DialogueAuto = on) ? 1 : 0);

        /// <summary>
        /// Clamping happens after the fallback is returned, so the default passes through the same
        /// 0..1 range as stored values.
        /// </summary>
        static float GetFloat01(string key, float fallback) => Mathf.Clamp01(GetFloat(key, fallback));

        static int GetInt(string key, int fallback) => FilePrefs.GetInt(ReadKey(key), fallback);
        static float GetFloat(string key, float fallback) => FilePrefs.GetFloat(ReadKey(key), fallback);

        // A key missing under the prefix falls back to the legacy prefix; SetX later writes it
        // under the current prefix.
        static string ReadKey(string key)
        {
            string legacy = _profile.LegacyPrefix + key;
            // Example with prefix "A." and legacy prefix "B.": when "A.bgmVolume" exists it wins.
            // When it is missing and "B.bgmVolume" exists, the legacy key is read. When neither
            // exists, "A.bgmVolume" is returned, so FilePrefs supplies the fallback. When
            // LegacyPrefix is null, the concatenation on the line above is never used.
            return !FilePrefs.HasKey(_profile.Prefix + key) && _profile.LegacyPrefix != null && FilePrefs.HasKey(legacy)
                ? legacy : _profile.Prefix + key;
        }

        static void SaveInt(string key, int value)
        {
            // Writes always go under the current prefix. The legacy key is not removed, but it
            // stops being read once the current key exists.
            FilePrefs.SetInt(_profile.Prefix + key, value);
            FilePrefs.Save();
        }

        static void SaveFloat(string key, float value)
        {
            FilePrefs.SetFloat(_profile.Prefix + key, value);
            FilePrefs.Save();
        }
    }
}
