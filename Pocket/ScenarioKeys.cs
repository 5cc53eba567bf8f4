/*
 * Finds keys in scenario JSON that the loader would silently drop. It parses the text with its own
 * small reader and compares each object's keys against field names taken by reflection from
 * ScenarioData, ScenarioSection, ScenarioLine and ScenarioChoice. Validate parses first, and a
 * parse failure becomes a single issue carrying the reader's line and column. It then walks the
 * root, sections, lines and choices, and Check reports each unknown key. Suggest adds a near-miss
 * hint, preferring a case-only match and then the smallest edit distance from Distance. Objects
 * nested anywhere else are not inspected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Pocket
{
    /// <summary>
    /// 脚本の JSON に、読み込みが黙って捨てる余計なキー(書き間違い)が無いか見る。
    /// JsonUtility.FromJson はキーを知らなければ飛ばすので、書いた場面が変わらない
    /// まま紛れても誰も気づけない。JSON が読めない時も、原因を「どこが」読めない
    /// 形か言い添えて返す(ここで読めなければ他の全部を読み飛ばすので)。
    /// </summary>
    public static class ScenarioKeys
    {
        /// <summary>Derived from the actual data model, so adding a serialized field cannot leave
        /// this checker behind. Private fields remain ignored unless Unity serializes them.</summary>
        private static HashSet<string> FieldNames(Type type)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Scans public and non-public instance fields. A non-public field counts only with
            // [SerializeField], and any field marked [NonSerialized] is skipped.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.IsNotSerialized) continue;
                if (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) names.Add(field.Name);
            }
            return names;
        }

        /// <summary>
        /// Built once when the class is initialized, before any Validate call can run.
        /// </summary>
        private static readonly HashSet<string> SceneKeys =
            FieldNames(typeof(ScenarioData));
        private static readonly HashSet<string> SectionKeys =
            FieldNames(typeof(ScenarioSection));
        private static readonly HashSet<string> LineKeys =
            FieldNames(typeof(ScenarioLine));
        private static readonly HashSet<string> ChoiceKeys =
            FieldNames(typeof(ScenarioChoice));

        /// <summary>JSON の部分集合だけを読む。System.Web も JsonUtility も使わない。</summary>
        private sealed class Reader
        {
            private readonly string _s;
            /// <summary>
            /// Read position into _s; each Read method starts at _i and leaves it just past what it
            /// consumed.
            /// </summary>
            private int _i;

            public Reader(string s)
            {
                // Null input is read as empty text, which ReadValue then reports as ending early.
                _s = s ?? "";
                // PowerShell の Set-Content 等が付ける BOM は戻し、他の字は漢字を含めてありのまま読む。
                if (_s.Length > 0 && _s[0] == '\uFEFF') _i = 1;
            }

            public object ReadDocument()
            {
                // The whole text must be one value; anything but whitespace after it is an error.
                var v = ReadValue();
                SkipWs();
                if (_i < _s.Length) throw Error("末尾に余計な文字");
                return v;
            }

            /// <summary>値は辞書(オブジェクト)・List(配列)・string・double・bool・null。</summary>
            private object ReadValue()
            {
                SkipWs();
                if (_i >= _s.Length) throw Error("途中で終わっている");
                var c = _s[_i];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                // Only a digit or a minus sign starts a number, so a leading '+' or '.' falls
                // through to the unreadable-character error.
                if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                if (c == 't') { Expect("true"); return true; }
                if (c == 'f') { Expect("false"); return false; }
                if (c == 'n') { Expect("null"); return null; }
                throw Error(string.Format("読めない文字 '{0}'", c));
            }

            private Dictionary<string, object> ReadObject()
            {
                var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                _i++;                                   // {
                SkipWs();
                // The empty object is handled here so that the loop can require a key first; a
                // trailing comma as in {"a":1,} fails at the key test.
                if (Peek() == '}') { _i++; return obj; }
                while (true)
                {
                    SkipWs();
                    if (Peek() != '"') throw Error("キーは \"...\" で書く");
                    var key = ReadString();
                    SkipWs();
                    if (Peek() != ':') throw Error("キーの後に ':' が無い");
                    _i++;
                    // A repeated key overwrites the earlier value, so the object keeps one entry
                    // per key name.
                    obj[key] = ReadValue();
                    SkipWs();
                    var c = Peek();
                    if (c == ',') { _i++; continue; }
                    if (c == '}') { _i++; return obj; }
                    throw Error("',' か '}' が要る");
                }
            }

            private List<object> ReadArray()
            {
                var list = new List<object>();
                _i++;                                   // [
                SkipWs();
                if (Peek() == ']') { _i++; return list; }
                while (true)
                {
                    list.Add(ReadValue());
                    SkipWs();
                    var c = Peek();
                    if (c == ',') { _i++; continue; }
                    if (c == ']') { _i++; return list; }
                    throw Error("',' か ']' が要る");
                }
            }

            private string ReadString()
            {
                var sb = new StringBuilder();
                _i++;                                   // "
                while (true)
                {
                    if (_i >= _s.Length) throw Error("文字列が閉じていない");
                    var c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    // Any character other than a backslash, including non-ASCII text, is copied as
                    // it stands.
                    if (c != '\\') { sb.Append(c); continue; }
                    if (_i >= _s.Length) throw Error("文字列が閉じていない");
                    var e = _s[_i++];
                    switch (e)
                    {
                        case '"':  sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/'); break;
                        case 'b':  sb.Append('\b'); break;
                        case 'f':  sb.Append('\f'); break;
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_i + 4 > _s.Length ||
                                !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out code))
                                throw Error("\\u の後は 16 進 4 桁");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default:
                            throw Error(string.Format("知らないエスケープ \\{0}", e));
                    }
                }
            }

            private object ReadNumber()
            {
                var start = _i;
                while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
                double v;
                if (!double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v))
                    throw Error("数値が読めない");
                // Every number comes back as a double; Validate looks only at keys, so the numeric
                // type is never used.
                return v;
            }

            private void Expect(string literal)
            {
                // Compares at most literal.Length characters at _i. Too few characters left, or a
                // word like "nul", gives an error.
                if (string.CompareOrdinal(_s, _i, literal, 0, literal.Length) != 0)
                    throw Error("'" + literal + "' が読めない");
                _i += literal.Length;
            }

            private void SkipWs()
            {
                // Only space, tab, LF and CR are skipped; a comment or a non-breaking space ends
                // up as an unreadable character.
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r'))
                    _i++;
            }

            private char Peek()
            {
                // Returns '\0' at end of text, so the caller's character tests fail and raise
                // their own error instead of indexing past the end.
                return _i < _s.Length ? _s[_i] : '\0';
            }

            private FormatException Error(string what)
            {
                var line = 1;
                var col = 1;
                for (var p = 0; p < _i && p < _s.Length; p++)
                {
                    if (_s[p] == '\n') { line++; col = 1; }
                    else col++;
                }
                return new FormatException(string.Format("{0}({1} 行 {2} 文字目)", what, line, col));
            }
        }

        /// <summary>返る問題は静的に登録された作品を引かないのでそのまま呼んで読める。</summary>
        public static List<ScenarioIssue> Validate(string json)
        {
            var issues = new List<ScenarioIssue>();

            object parsed;
            try
            {
                // Only FormatException is caught, and the reader raises all its syntax errors as
                // that type.
                parsed = new Reader(json).ReadDocument();
            }
            catch (FormatException e)
            {
                issues.Add(ScenarioIssue.At(null, -1, "JSON が読めない: " + e.Message));
                return issues;
            }

            // A top-level array, string or number parses fine but is rejected here, because the
            // keys to check live in an object.
            var root = parsed as Dictionary<string, object>;
            if (root == null)
            {
                issues.Add(ScenarioIssue.At(null, -1, "JSON の先頭がオブジェクト { } ではない"));
                return issues;
            }

            Check(issues, root, SceneKeys, "シーン", null, -1);

            var sections = Get(root, "sections") as List<object>;
            if (sections == null) return issues;
            for (var i = 0; i < sections.Count; i++)
            {
                var section = sections[i] as Dictionary<string, object>;
                // Entries that are not objects are skipped without an issue.
                if (section == null) continue;
                // A section without a string id is labelled by its 1-based position, so the third
                // becomes "#3". That label is also passed as the issue's sectionId.
                var sid = Get(section, "id") as string ?? string.Format("#{0}", i + 1);
                Check(issues, section, SectionKeys, "[" + sid + "]", sid, -1);

                var lines = Get(section, "lines") as List<object>;
                if (lines == null) continue;
                for (var j = 0; j < lines.Count; j++)
                {
                    var ln = lines[j] as Dictionary<string, object>;
                    if (ln == null) continue;
                    // Messages show 1-based line numbers, while the issue's line field keeps the
                    // 0-based index j.
                    var at = string.Format("[{0}] {1} 行目", sid, j + 1);
                    Check(issues, ln, LineKeys, at, sid, j);
                    
                    var choices = Get(ln, "choices") as List<object>;
                    if (choices == null) continue;
                    foreach (var c in choices)
                    {
                        var ch = c as Dictionary<string, object>;
                        // Choice issues carry the index of their line, because ScenarioIssue has
                        // no slot for a choice position.
                        if (ch != null) Check(issues, ch, ChoiceKeys, at + " 選択肢", sid, j);
                    }
                }
            }
            return issues;
        }

        private static object Get(Dictionary<string, object> obj, string key)
        {
            object v;
            return obj.TryGetValue(key, out v) ? v : null;
        }

        private static void Check(List<ScenarioIssue> issues, Dictionary<string, object> obj,
            HashSet<string> known, string at, string sectionId, int line)
        {
            // Reports every key not in known, one issue per key, in the dictionary's enumeration
            // order.
            foreach (var key in obj.Keys)
            {
                if (known.Contains(key)) continue;
                var hint = Suggest(key, known);
                issues.Add(ScenarioIssue.At(sectionId, line,
                    at + " 知らないキー \"" + key + "\"" +
                    (hint != null ? "(" + hint + " の間違い?)" : "") + "。読み込みで無視される"));
            }
        }

        /// <summary>いちばん近いキー名。大小だけが違うものを先に見せる(JsonUtility は綴りを区別する)。</summary>
        private static string Suggest(string key, HashSet<string> known)
        {
            // A case-only difference wins outright, because the loader matches names exactly; for
            // example "Next" suggests "next".
            foreach (var k in known)
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return k;

            string best = null;
            // Starting at 3 admits only candidates within edit distance 2, and a tie keeps the
            // first found. For example, "nxet" is two substitutions from "next" and gets that
            // hint, while a key 3 or more edits from every name gets none.
            var bestDist = 3;
            foreach (var k in known)
            {
                var d = Distance(key.ToLowerInvariant(), k.ToLowerInvariant());
                if (d < bestDist) { bestDist = d; best = k; }
            }
            return best;
        }

        private static int Distance(string a, string b)
        {
            // Computes edit distance with two rolling rows: prev is row i-1 and cur is row i. Each
            // cell takes the cheapest of insertion, deletion or substitution, and substitution is
            // free when the characters match. After the final swap prev holds the last row, so
            // "cg" against "bg" returns 1.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++) prev[j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (var j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1),
                                      prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }
    }
}
