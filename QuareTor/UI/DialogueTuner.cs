/*
 * Holds one static get-only flag with no initializer, so it reads false.
 */
namespace QuareTor.UI
{
    /// <summary>
    /// 開発用の会話調整パネル。開いている間は会話の進行を止める。製品ビルドにはパネルを含まないので、
    /// 立てるものはいない。
    /// </summary>
    public static class DialogueTuner
    {
        public static bool Active { get; }
    }
}
