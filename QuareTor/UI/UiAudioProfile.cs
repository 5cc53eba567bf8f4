/*
 * An immutable set of per-title UI sound settings; every value is fixed in the constructor.
 */
namespace QuareTor.UI
{
    /// <summary>
    /// 作品ごとの UI の音：クリックと輝きの音（Resources のパス）とその音量、ボタンでクリック音を鳴らすか、
    /// BGM の基準音量、決定音の音量、本編 BGM の ID。
    /// </summary>
    public sealed class UiAudioProfile
    {
        public string ClickPath { get; }
        public string ShinePath { get; }
        public float ClickVolume { get; }
        public float ShineVolume { get; }
        public bool ButtonClicks { get; }
        public float BgmVolume { get; }
        public float DecideVolume { get; }
        public string MainBgmId { get; }

        /// <summary>
        /// With no arguments, both sound paths are null, the click, shine and decide volumes are 1,
        /// button clicks are on, the BGM base volume is 0.6 and the main BGM ID is "main".
        /// </summary>
        public UiAudioProfile(string clickPath = null, string shinePath = null, float clickVolume = 1f,
            float shineVolume = 1f, bool buttonClicks = true, float bgmVolume = 0.6f, float decideVolume = 1f,
            string mainBgmId = "main")
        {
            ClickPath = clickPath;
            ShinePath = shinePath;
            ClickVolume = clickVolume;
            ShineVolume = shineVolume;
            ButtonClicks = buttonClicks;
            BgmVolume = bgmVolume;
            DecideVolume = decideVolume;
            MainBgmId = mainBgmId;
        }
    }
}
