/*
 * Turns exports from two earlier snippet tools into lists of named items. The CSV route decodes
 * the file with ReadText and splits it with ParseCsv. It then decides which columns hold text,
 * name and group, first from header words and then from how the values look. The .cln route reads
 * one file per item from a folder. Both routes build each item through Make, which fills a missing
 * name from the text and marks password-like text with LooksSecret. Result carries the items, a
 * count of skipped inputs and, for CSV, a one-line description of the column layout chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Clipbook
{
    /// <summary>前に使っていた定型文ソフト（Clibor の CSV・clipnote の .cln）から名前付きの文章を取り込む。</summary>
    public static class Import
    {
        /// <summary>
        /// Skipped counts rows or files left out for having no text or for being unreadable; Shape
        /// stays empty unless the CSV route reaches its layout summary.
        /// </summary>
        public class Result { public int Skipped; public List<Item> Items = new List<Item>(); public string Shape = ""; }

        public static Result Clibor(string file)
        {
            var r = new Result();
            var rows = ParseCsv(ReadText(file));
            // Rows whose every cell is empty are dropped first, so blank lines never count as data
            // or as the header; if none are left, an empty Result with no Shape is returned.
            rows = rows.Where(x => x.Any(c => c.Length > 0)).ToList();
            if (rows.Count == 0) return r;
            // The widest row sets how many columns are tried, since rows may differ in length;
            // every lookup below treats a cell past the end of a short row as empty.
            int maxw = rows.Max(x => x.Count);
            int hdr = -1, colGroup = -1, colName = -1, colText = -1;
            var first = rows[0];
            for (int i = 0; i < first.Count; i++)
            {
                string c = first[i].Trim().ToLowerInvariant();
                // Each header cell takes at most one role, tested in the order group, name, then
                // text, and only the first column matching a role keeps it; a cell reading 定型文グループ
                // becomes the group column even though it also starts like the text pattern. Any
                // match marks row 0 as a header.
                if (colGroup < 0 && Regex.IsMatch(c, @"^(定型文)?(グループ|group|フォルダ|folder|分類)")) { colGroup = i; hdr = 0; }
                else if (colName < 0 && Regex.IsMatch(c, @"^(定型文)?(名前|タイトル|title|name|見出し|ラベル|label)")) { colName = i; hdr = 0; }
                else if (colText < 0 && Regex.IsMatch(c, @"^(定型文|内容|本文|text|phrase|value|値|中身)")) { colText = i; hdr = 0; }
            }
            // hdr is 0 with a header and -1 without, so this skips exactly one row or none.
            var data = rows.Skip(hdr + 1).ToList();
            if (colText >= 0 && data.Count >= 4)
            {
                int distinct = data.Select(x => colText < x.Count ? x[colText] : "").Distinct().Count();
                // A text column whose values mostly repeat looks more like a grouping. With 10
                // data rows and 3 distinct values, 3 < 5, so another column with at least half
                // distinct values and the longest average length becomes the text, and the old one
                // becomes the group if no group was found.
                if (distinct < data.Count / 2)
                {
                    int best = -1; double bestAvg = -1;
                    for (int c = 0; c < maxw; c++)
                    {
                        if (c == colText || c == colGroup || c == colName) continue;
                        var vals = data.Select(x => c < x.Count ? x[c] : "").ToList();
                        if (vals.Distinct().Count() < data.Count / 2) continue;
                        double avg = vals.Average(v => v.Length);
                        if (avg > bestAvg) { bestAvg = avg; best = c; }
                    }
                    if (best >= 0) { if (colGroup < 0) colGroup = colText; colText = best; }
                }
            }
            // Without a header hint, the text column is the one with the longest average cell,
            // skipping columns already claimed; ties keep the leftmost.
            if (colText < 0 && data.Count > 0)
            {
                int best = -1; double bestAvg = -1;
                for (int c = 0; c < maxw; c++)
                {
                    if (c == colGroup || c == colName) continue;
                    double avg = data.Average(x => c < x.Count ? x[c].Length : 0);
                    if (avg > bestAvg) { bestAvg = avg; best = c; }
                }
                colText = best;
            }
            // A group is guessed only with three or more columns. It is the first free column
            // whose cells are all filled, have at most half as many distinct values as rows (at
            // least 1 allowed), average under 40 characters and are not all digits. For 6 rows
            // reading A,A,B,B,A,B there are 2 distinct values against a limit of 3, so it
            // qualifies.
            if (colGroup < 0 && maxw >= 3 && data.Count > 0)
            {
                for (int c = 0; c < maxw; c++)
                {
                    if (c == colText || c == colName) continue;
                    var vals = data.Select(x => c < x.Count ? x[c] : "").ToList();
                    int cardinality = vals.Distinct().Count();
                    if (vals.All(v => v.Length > 0) && cardinality <= Math.Max(1, data.Count / 2)
                        && vals.Average(v => v.Length) < 40 && !vals.All(v => Regex.IsMatch(v, @"^\d*$")))
                    { colGroup = c; break; }
                }
            }
            // The name is the first free column that has some non-empty cell, is not made only of
            // digits and spaces, and averages under 80 characters; if none qualifies, Make builds
            // names from the text.
            if (colName < 0)
            {
                for (int c = 0; c < maxw; c++)
                {
                    if (c == colText || c == colGroup) continue;
                    var vals = data.Select(x => c < x.Count ? x[c] : "").ToList();
                    if (vals.Any(v => v.Length > 0) && !vals.All(v => Regex.IsMatch(v, @"^[\d\s]*$")) && vals.Average(v => v.Length) < 80)
                    { colName = c; break; }
                }
            }
            string fileFolder = "Clibor：" + Path.GetFileNameWithoutExtension(file);
            foreach (var row in data)
            {
                string value = colText >= 0 && colText < row.Count ? row[colText] : "";
                // Rows without text are counted as skipped, not imported.
                if (value.Length == 0) { r.Skipped++; continue; }
                string label = colName >= 0 && colName < row.Count ? row[colName] : "";
                // A blank or missing group cell falls back to a folder named after the file; both
                // kinds get the same prefix.
                string folder = colGroup >= 0 && colGroup < row.Count && row[colGroup].Trim().Length > 0 ? "Clibor：" + row[colGroup].Trim() : fileFolder;
                r.Items.Add(Make(label, value, folder));
            }
            // Column numbers in the summary are 1-based, so column index 2 reads as 3.
            r.Shape = "列 " + maxw + "・見出しの行 " + (hdr >= 0 ? "あり" : "なし") + "・中身＝" + (colText + 1) + "列目・名前＝" + (colName >= 0 ? (colName + 1) + "列目" : "なし（中身の頭）") + "・グループ＝" + (colGroup >= 0 ? (colGroup + 1) + "列目" : "なし（ファイル名）");
            return r;
        }

        public static string ReadText(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            // A UTF-8, UTF-16 little-endian or UTF-16 big-endian byte-order mark is honoured and
            // stripped. Otherwise the bytes are decoded as strict UTF-8, which throws on any
            // invalid sequence, and that failure switches to code page 932.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(932).GetString(b); }
        }

        public static List<List<string>> ParseCsv(string t)
        {
            char sep = ',';
            string firstLine = t.Split('\n')[0];
            // The separator is a tab only when the first line has a tab and no comma; otherwise
            // commas split cells.
            if (firstLine.IndexOf('\t') >= 0 && firstLine.IndexOf(',') < 0) sep = '\t';
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool inQuote = false;
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // Inside quotes every character is kept, including separators and line breaks, and
                // a doubled quote becomes one literal quote; a single quote ends the quoted part.
                if (inQuote)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < t.Length && t[i + 1] == '"') { cell.Append('"'); i++; }
                        else inQuote = false;
                    }
                    else cell.Append(ch);
                    continue;
                }
                // A quote opens quoting only at the start of a cell; anywhere else it is kept as
                // an ordinary character.
                if (ch == '"' && cell.Length == 0) { inQuote = true; continue; }
                if (ch == sep) { row.Add(cell.ToString()); cell.Clear(); continue; }
                // Carriage returns outside quotes are dropped, so CRLF and LF files both end rows
                // at the line feed.
                if (ch == '\r') continue;
                if (ch == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>(); continue; }
                cell.Append(ch);
            }
            // The last row is kept when the text does not end with a line feed; after a trailing
            // line feed nothing is pending, so no empty row is added.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            // Cells holding bare line feeds from quoted text are rewritten to CRLF, but a cell
            // that already contains any CRLF is left as it is.
            foreach (var r in rows)
                for (int j = 0; j < r.Count; j++)
                    if (r[j].IndexOf('\n') >= 0 && r[j].IndexOf("\r\n", StringComparison.Ordinal) < 0)
                        r[j] = r[j].Replace("\n", "\r\n");
            return rows;
        }

        public static Result Clipnote(string dir)
        {
            var r = new Result();
            var sjis = Encoding.GetEncoding(932);
            // Files are read in case-insensitive name order, and each becomes at most one item.
            foreach (var file in Directory.GetFiles(dir, "*.cln").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string body;
                // Any read or decode failure skips just that file.
                try { body = sjis.GetString(File.ReadAllBytes(file)); } catch { r.Skipped++; continue; }
                var parts = body.Split(new[] { ";;;" }, StringSplitOptions.None);
                // The body is split on ;;; and needs at least five pieces: piece 2 holds the
                // title, and piece 4 onward holds the text.
                if (parts.Length < 5) { r.Skipped++; continue; }
                string title = parts[2];
                int semi = title.IndexOf(';');
                // Only what follows the first semicolon of the title is used as the name, or the
                // whole title if it has none.
                string tag = semi >= 0 ? title.Substring(semi + 1) : title;
                // Pieces from 4 on are joined back with ;;;, so text that itself contains the
                // separator is restored whole.
                string value = string.Join(";;;", parts, 4, parts.Length - 4);
                if (value.Length == 0) { r.Skipped++; continue; }
                r.Items.Add(Make(tag, value, "clipnote から"));
            }
            return r;
        }

        public static Item Make(string label, string value, string folder)
        {
            // A blank or null label is replaced by the first 20 characters of the text, with line
            // breaks turned into spaces; the password mark comes from LooksSecret.
            label = (label ?? "").Trim();
            if (label.Length == 0) { string h = value.Replace("\r", " ").Replace("\n", " ").Trim(); label = h.Length > 20 ? h.Substring(0, 20) : h; }
            return new Item { kind = "snippet", folder = folder, name = label, text = value, secret = LooksSecret(value) };
        }

        /// <summary>この文字列がパスワードらしいか。6〜64文字で、空白や日本語を含まず、URL・メールアドレス・数字だけのものでもなく、英字と数字か記号の両方を含むもの。</summary>
        public static bool LooksSecret(string v)
        {
            v = v ?? "";
            if (v.Length < 6 || v.Length > 64) return false;  // 短すぎては当たり前の番号を拾う
            if (Regex.IsMatch(v, @"\s")) return false;          // 文章は空白を含む
            if (Regex.IsMatch(v, @"[^\x21-\x7E]")) return false; // 日本語を含むのは普通の文
            if (Regex.IsMatch(v, @"^(https?://|www\.)", RegexOptions.IgnoreCase)) return false;
            if (Regex.IsMatch(v, @"^[^@\s]+@[^@\s]+\.[a-z]{2,}$", RegexOptions.IgnoreCase)) return false;
            if (Regex.IsMatch(v, @"^\d+$")) return false;       // 背番号には印を付けない
            bool al = Regex.IsMatch(v, @"[A-Za-z]"), di = Regex.IsMatch(v, @"[0-9!-/:-@\[-`{-~]"); // 数字か記号（！〜／、:〜＠、[〜｀、{〜~）
            // Passw0rd passes, while abcdefgh fails for lack of a digit or symbol.
            return al && di;
        }
    }
}
