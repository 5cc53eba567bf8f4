/*
 * Holds the single product registration that scenes consult for product-specific behavior and
 * settings. AdvProductHooks bundles the callbacks a product supplies: it requires five delegates
 * and a non-blank end prompt label, and fills the optional ones with harmless defaults. Register
 * picks the data directory, where a rooted -pocketDataDir argument takes precedence over
 * persistentDataPath. It then configures settings, saves, voice loops, theme, layout and UI audio
 * from the definition, and records the registration last. The static forwarders reach the hooks
 * through Registered, which throws until Register has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using QuareTor.Data;
using QuareTor.UI;
using QuareTor.Rendering;

namespace Pocket
{
    /// <summary>画面から作品固有の操作を呼ぶためのフック</summary>
    public sealed class AdvProductHooks
    {
        public Func<string, DialogueCast> ResolveCast { get; }
        public Action<GameObject> ToTitle { get; }
        public Action<GameObject> ToHub { get; }
        public Func<int, GameObject, string> LoadSlot { get; }
        public Action<Transform, Font, Action> DrawHelp { get; }
        public string EndPromptLabel { get; }
        public Func<IEnumerable<string>> HubArtPaths { get; }
        public Func<string> WarmSceneId { get; }
        public Func<ProductContent> Content { get; }
        public Func<GameSaveData, string> ValidateSave { get; }
        public Func<GameSaveData, Sprite> SaveThumbnailFallback { get; }

        /// <summary>
        /// Required hooks throw ArgumentNullException when null. Optional ones get defaults so
        /// callers can invoke them without null checks: an empty art list, a null scene id, null
        /// content, no validation message and no thumbnail.
        /// </summary>
        public AdvProductHooks(Func<string, DialogueCast> resolveCast, Action<GameObject> toTitle,
            Action<GameObject> toHub, Func<int, GameObject, string> loadSlot,
            Action<Transform, Font, Action> drawHelp, string endPromptLabel,
            Func<IEnumerable<string>> hubArtPaths = null, Func<string> warmSceneId = null,
            Func<ProductContent> content = null,
            Func<GameSaveData, string> validateSave = null,
            Func<GameSaveData, Sprite> saveThumbnailFallback = null)
        {
            ResolveCast = resolveCast ?? throw new ArgumentNullException(nameof(resolveCast));
            ToTitle = toTitle ?? throw new ArgumentNullException(nameof(toTitle));
            ToHub = toHub ?? throw new ArgumentNullException(nameof(toHub));
            LoadSlot = loadSlot ?? throw new ArgumentNullException(nameof(loadSlot));
            DrawHelp = drawHelp ?? throw new ArgumentNullException(nameof(drawHelp));
            if (string.IsNullOrWhiteSpace(endPromptLabel))
                throw new ArgumentException("読了時の文言を指定してください。", nameof(endPromptLabel));
            EndPromptLabel = endPromptLabel;
            HubArtPaths = hubArtPaths ?? (() => Array.Empty<string>());
            WarmSceneId = warmSceneId ?? (() => null);
            Content = content ?? (() => null);
            ValidateSave = validateSave ?? (_ => null);
            SaveThumbnailFallback = saveThumbnailFallback ?? (_ => null);
        }
    }

    /// <summary>シーンが横断で参照する作品の入口</summary>
    public static class AdvProduct
    {
        /// <summary>
        /// Matched case-insensitively; the argument right after it is taken as the directory.
        /// </summary>
        public const string DataDirArgument = "-pocketDataDir";

        private static Registration _registration;
        private static string _dataRoot;

        public static bool IsRegistered => _registration != null;
        /// <summary>
        /// Every accessor except IsRegistered and DataRoot goes through here, so using them before
        /// Register throws InvalidOperationException.
        /// </summary>
        private static Registration Registered => _registration ??
            throw new InvalidOperationException("作品が未登録です。起動時に AdvProduct.Register を呼んでください。");
        public static AdvProductHooks Current => Registered.Hooks;
        public static ProductDefinition Definition => Registered.Definition;
        /// <summary>
        /// Calls the hook on every access; nothing is cached here.
        /// </summary>
        public static ProductContent Content => Current.Content();
        /// <summary>セーブを置く先。差し替えが無ければ登録時の保存先、
        /// 未登録なら persistentDataPath</summary>
        public static string DataRoot => DataRootOverride ?? _dataRoot ?? Application.persistentDataPath;
        /// <summary>既定の保存先の上に差す一段</summary>
        internal static string DataRootOverride { get; set; }

        /// <summary>コマンドライン引数から保存先を取る。
        /// 引数が無ければ null（既定の保存先に任せる）</summary>
        public static string CommandLineDataRoot(string[] args = null)
        {
            // Falls back to the process's own arguments when none are passed.
            args = args ?? Environment.GetCommandLineArgs();
            // k + 1 < Length guarantees that a value follows the flag. A flag given as the last
            // argument is ignored, and the method returns null.
            for (int k = 0; k + 1 < args.Length; k++)
            {
                if (!string.Equals(args[k], DataDirArgument, StringComparison.OrdinalIgnoreCase))
                    continue;
                string dir = args[k + 1];
                // Only the first occurrence of the flag counts. A blank or relative value logs a
                // warning and returns null without looking further. Example: "-pocketDataDir
                // saves" is rejected, while an absolute directory is returned as its full path.
                if (!string.IsNullOrWhiteSpace(dir) && Path.IsPathRooted(dir))
                    return Path.GetFullPath(dir);
                Debug.LogWarning("[Adv] " + DataDirArgument + " は絶対パスで指定してください（無視しました）: " + dir);
                return null;
            }
            return null;
        }

        /// <param name="definition">作品の基本情報と主要な出力先</param>
        /// <param name="hooks">作品固有の操作</param>
        public static void Register(ProductDefinition definition, AdvProductHooks hooks)
        {
            // A valid command-line directory replaces Application.persistentDataPath; the internal
            // overload does the rest.
            string dataDir = CommandLineDataRoot();
            if (dataDir != null) Debug.Log("[Adv] 起動引数で保存先を指定: " + dataDir);
            Register(definition, hooks, dataDir ?? Application.persistentDataPath);
        }

        internal static void Register(ProductDefinition definition, AdvProductHooks hooks,
            string persistentDataPath)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (hooks == null) throw new ArgumentNullException(nameof(hooks));
            // Once GlobalRuntime exists, registering again is allowed only with the same
            // definition that is already registered. Any other definition, or a first registration
            // at that point, throws.
            if (GlobalRuntime.Instance != null)
            {
                if (!IsRegistered || Definition != definition)
                    throw new InvalidOperationException("実行中の作品は変更できません。作品の登録は起動前に行ってください。");
            }
            // The product's directory is derived from the base path. _dataRoot below keeps the
            // base path, not this directory.
            string dataDir = definition.DataDirectory(persistentDataPath);
            // PrepareDirectoryChange runs only when the settings or save directory would actually
            // change, and it runs before either store is repointed.
            if (dataDir != FilePrefs.DataDirectory || dataDir != SaveStore.DataDirectory)
                SaveStore.PrepareDirectoryChange();
            GameSettings.Configure(definition.Settings, dataDir);
            SaveStore.ConfigureDirectory(dataDir);
            // Copies the prefixes into a new array, so LoopSe holds its own array rather than the
            // definition's list.
            string[] prefixes = new string[definition.VoiceLoopPrefixes.Count];
            for (int k = 0; k < prefixes.Length; k++) prefixes[k] = definition.VoiceLoopPrefixes[k];
            LoopSe.VoiceLoopPrefixes = prefixes;
            LoopSe.VoiceLoopGain = definition.VoiceLoopGain;
            UiTheme.Configure(definition.Theme);
            DialogueLayout.Configure(definition.Layout);
            UiSfx.Configure(definition.Audio);
            _dataRoot = Path.GetFullPath(persistentDataPath);
            // The registration is assigned last, so if any configuration step throws, the previous
            // registration state is left as it was.
            _registration = new Registration(definition, hooks);
        }

        /// <summary>立ち絵リソース名に応じた表示情報を返す</summary>
        public static DialogueCast ResolveCast(string id) => Current.ResolveCast(id);

        /// <summary>タイトル画面へ戻る</summary>
        public static void ToTitle(GameObject from) => Current.ToTitle(from);

        /// <summary>メニュー画面へ戻る</summary>
        public static void ToHub(GameObject from) => Current.ToHub(from);

        /// <summary>指定スロットの脚本を読み込む。読み込み先のシーン名を返す</summary>
        public static string LoadSlot(int slot, GameObject from) => Current.LoadSlot(slot, from);
        /// <summary>メニューで温める、作品固有の背景と CG</summary>
        public static IEnumerable<string> HubArtPaths() => Current.HubArtPaths();
        /// <summary>メニューで温める最初の脚本</summary>
        public static string WarmSceneId() => Current.WarmSceneId();

        /// <summary>パネルを画面へ出す</summary>
        public static void DrawHelp(Transform root, Font font, Action close) => Current.DrawHelp(root, font, close);

        /// <summary>読了時の文言</summary>
        public static string EndPromptLabel() => Current.EndPromptLabel;

        /// <summary>登録された作品の基本情報とフック</summary>
        private sealed class Registration
        {
            /// <summary>
            /// Definition and hooks share one object, so Register replaces both with a single
            /// assignment.
            /// </summary>
            public readonly ProductDefinition Definition;
            public readonly AdvProductHooks Hooks;
            public Registration(ProductDefinition definition, AdvProductHooks hooks)
            {
                Definition = definition;
                Hooks = hooks;
            }
        }
    }
}
