/*
 * Writes text files by staging the text in a sibling .tmp file and swapping it into place with
 * File.Replace, or File.Move when the target is new, so a reader sees either the old or the new
 * content as a whole. Reading a missing file yields null. When asked, WriteText compares the
 * target against an expected text through CheckContent and ReadText, both before and after
 * staging, and throws FileChangedException on any difference.
 */
using System.IO;
using System.Text;

namespace QuareTor.Rendering
{
    /// <summary>ファイルをテキストとして安全に読み書きする。</summary>
    public static class AtomicFile
    {
        /// <summary>
        /// ファイルがあればテキストを返す。無ければ null を返す。
        /// </summary>
        public static string ReadText(string path)
        {
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path);
        }

        /// <summary>
        /// テキストを path にアトミックに書く。
        ///
        /// 動き：
        ///   1. path + ".tmp" に UTF-8（BOM なし）で書く
        ///   2. 保存前にファイルが外部から変わっていたら、置換せず失敗する
        ///   3. File.Replace(tmp, path, backup) で差し替える（無ければ Move）
        ///
        /// backup はアトミック置換の巻き戻し用であり、呼出側が持つ独立バックアップではない。
        /// </summary>
        public static void WriteText(string path, string text, string backup = null,
            bool checkContent = false, string expectedContent = null)
        {
            // Resolving the full path first gives a bare file name such as settings.json a real
            // parent directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            bool tmpCreated = false;

            try
            {
                if (checkContent) CheckContent(path, expectedContent);

                using (var stream = new FileStream(
                    tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // This is set only after the stream has opened, so the cleanup below never
                    // deletes a .tmp that this call did not create.
                    tmpCreated = true;
                    // leaveOpen is true so the outer stream outlives the writer, and Flush(true)
                    // can then push the bytes to disk before the swap.
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                    {
                        writer.Write(text);
                        writer.Flush();
                    }
                    stream.Flush(true);
                }
                // The second check catches a change made while the temp file was being written and
                // aborts before the target is touched.
                if (checkContent) CheckContent(path, expectedContent);

                if (File.Exists(path))
                    File.Replace(tmp, path, backup);
                else
                    File.Move(tmp, path);
            }
            finally
            {
                // After a successful Replace or Move the .tmp no longer exists, so this removes
                // only leftovers of a failed step. Delete errors are swallowed so they cannot
                // replace the exception already in flight.
                if (tmpCreated && File.Exists(tmp))
                {
                    try { File.Delete(tmp); } catch (IOException) { } catch (System.UnauthorizedAccessException) { }
                }
            }
        }

        static void CheckContent(string path, string expected)
        {
            // The comparison is ordinal, and a missing file reads as null, so an expected value of
            // null requires that the file does not exist yet.
            if (!string.Equals(ReadText(path), expected, System.StringComparison.Ordinal))
                throw new FileChangedException(path);
        }
    }

    /// <summary>ロード時から保存対象ファイルが変更されている場合の異常。</summary>
    public sealed class FileChangedException : IOException
    {
        public FileChangedException(string path) : base("保存前にファイルが変更されました: " + path) { }
    }
}
