/*
 * Turns pasted betting text into ParsedBet tickets, one per horse-number combination, and also
 * builds a short two-burst click sound as in-memory WAV bytes. ParseBetsFromBodyText finds one
 * block per bet and pulls horse-number groups h1, h2 and h3 from it with ExtractNumbersFromStr.
 * ExpandBetTickets turns those groups into combination strings through the combination,
 * permutation and formation helpers. The parser then divides the block's yen amount across the
 * resulting tickets. If no block yields a ticket, a looser fallback scan builds a single bet.
 * Every expansion helper is static, holds no shared state and returns new lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace caldaTix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns a complete 16-bit mono 44.1 kHz PCM WAV file as a byte array. Samples 0–25 ms
        /// hold a sharp burst and 40–170 ms a longer decaying burst. Every other sample stays 0,
        /// which leaves silence between the bursts and at the end.
        /// </summary>
        private static byte[] GenerateShutterSoundWav()
        {
            int sampleRate = 44100;
            int durationMs = 180;
            // 44100 × 180 / 1000.0 = 7938 samples; the cast truncates, which matters only when the
            // product is not whole.
            int totalSamples = (int)(sampleRate * durationMs / 1000.0);
            short[] samples = new short[totalSamples];
            // The fixed seed makes the noise identical on every call, so the method returns the
            // same bytes each time.
            Random rand = new Random(42);

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / sampleRate;
                double val = 0.0;

                // The first burst decays as exp(-220t), so by 25 ms the envelope is exp(-5.5) ≈
                // 0.004 and cutting it off there is inaudible.
                if (t >= 0.0 && t < 0.025)
                {
                    // ショック音: カチャ！ (高周波インパルス)
                    double env = Math.Exp(-t * 220);
                    double noise = (rand.NextDouble() * 2 - 1);
                    double tone = Math.Sin(2 * Math.PI * 2200 * t);
                    val = (noise * 0.7 + tone * 0.3) * env * 0.95;
                }
                else if (t >= 0.040 && t < 0.170)
                {
                    // 後半の機構音
                    double ct = t - 0.040;
                    // Time is measured from the 40 ms start of the second burst; at its 170 ms end
                    // the envelope is exp(-30 × 0.13) ≈ 0.02.
                    double env = Math.Exp(-ct * 30);
                    double noise = (rand.NextDouble() * 2 - 1);
                    double thump = Math.Sin(2 * Math.PI * 1200 * ct) * 0.4 + Math.Sin(2 * Math.PI * 2800 * ct) * 0.3;
                    val = (noise * 0.65 + thump) * env * 0.9;
                }

                // The second burst can reach (0.65 + 0.4 + 0.3) × 0.9 ≈ 1.2, so clamping keeps the
                // short conversion from wrapping; the first burst tops out at 0.95.
                val = Math.Max(-1.0, Math.Min(1.0, val));
                // Scaling by 32767 maps ±1.0 to ±32767, so −32768 is never produced.
                samples[i] = (short)(val * 32767.0);
            }

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // BinaryWriter writes integers little-endian, as RIFF requires; the chunk size 36
                // + 7938 × 2 = 15912 counts everything after this field.
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                bw.Write(36 + totalSamples * 2);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk is 16 bytes long; format tag 1 means uncompressed PCM, followed by
                // a channel count of 1.
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)1);
                bw.Write(sampleRate);
                // Byte rate is sampleRate × block align = 44100 × 2 = 88200; block align is 2
                // bytes for one 16-bit channel.
                bw.Write(sampleRate * 2);
                bw.Write((short)2);
                bw.Write((short)16);
                bw.Write(Encoding.ASCII.GetBytes("data"));
                // The data chunk length is 7938 × 2 = 15876 bytes, matching the samples written
                // below.
                bw.Write(totalSamples * 2);
                for (int i = 0; i < totalSamples; i++)
                {
                    bw.Write(samples[i]);
                }
                // ToArray runs inside the using blocks, so the bytes are copied out before the
                // stream is disposed.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Stores the flag-like fields IsSettled, IsHit, IsNotified and IsTaiken as int rather than
        /// bool; the string properties default to non-null values.
        /// </summary>
        private class BetItemModel
        {
            public int Id { get; set; }
            public string RaceDate { get; set; } = "";
            public string DateDisplay { get; set; } = "";
            public int RaceNum { get; set; }
            public string JyoName { get; set; } = "";
            public string TicketType { get; set; } = "";
            public string BetNumbers { get; set; } = "";
            public int Amount { get; set; }
            public int IsSettled { get; set; }
            public int IsHit { get; set; }
            public int PayoffAmount { get; set; }
            public int IsNotified { get; set; }
            public int IsTaiken { get; set; }
            public string NotifyMethod { get; set; } = "mail";
            public string NotifyTargetType { get; set; } = "hit_only";
            public string NotifyTiming { get; set; } = "per_race";
        }

        /// <summary>
        /// Every ParsedBet built in this file sets all eight properties explicitly, so these
        /// defaults never appear in ParseBetsFromBodyText's results.
        /// </summary>
        private class ParsedBet
        {
            public string RaceId { get; set; } = "";
            public string RaceDate { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
            public string JyoName { get; set; } = "阪神";
            public int RaceNum { get; set; } = 11;
            public string RaceName { get; set; } = "即PAT購入レース";
            public string TicketType { get; set; } = "3連複";
            public string BetNumbers { get; set; } = "1-5-8";
            public int Amount { get; set; } = 1000;
        }

        /// <summary>
        /// Returns an empty list for null or whitespace input. Any exception is swallowed by the
        /// catch, so the caller gets whatever bets were added before the throw.
        /// </summary>
        private List<ParsedBet> ParseBetsFromBodyText(string text)
        {
            var bets = new List<ParsedBet>();
            if (string.IsNullOrWhiteSpace(text)) return bets;

            try
            {
                // 場コード辞書
                var jyoDict = new Dictionary<string, string>
                {
                    {"札幌", "01"}, {"函館", "02"}, {"福島", "03"}, {"新潟", "04"}, {"東京", "05"},
                    {"中山", "06"}, {"中京", "07"}, {"京都", "08"}, {"阪神", "09"}, {"小倉", "10"}
                };
                // RaceDate and RaceId always use the machine's current day; no date is read from
                // the text.
                string targetDateStr = DateTime.Today.ToString("yyyy-MM-dd");

                // テキストの改行を `\n` に統一
                string normalizedText = text.Replace("\r\n", "\n").Replace("\r", "\n");

                // 番号・レース名・入力内容・金額のブロックを1件ずつ抽出
                var blockRegex = new Regex(@"(?:^|\n)\s*(\d+)\s*\n\s*([^\n]*?(札幌|函館|福島|新潟|東京|中山|中京|京都|阪神|小倉)[^\n]*?(\d{1,2})R\s*([^\n]+))\s*\n\s*([^\n]+?)\s*\n\s*([0-9,]+)\s*円", RegexOptions.Multiline);
                var blockMatches = blockRegex.Matches(normalizedText);

                if (blockMatches.Count > 0)
                {
                    foreach (Match m in blockMatches)
                    {
                        string jyoName = m.Groups[3].Value;
                        string jyoCode = jyoDict.ContainsKey(jyoName) ? jyoDict[jyoName] : "05";
                        // Group 4 is always one or two digits, so the default of 11 applies only
                        // if parsing somehow fails.
                        int raceNum = int.TryParse(m.Groups[4].Value, out int rNum) ? rNum : 11;
                        // Full-width ３ is normalized so that titles written as "３連複" still match
                        // the half-width names in the list below.
                        string title = m.Groups[5].Value.Trim().Replace("３", "3");
                        
                        string ticketType = "3連単";
                        // The first name in this list that the title contains wins; when none is
                        // found, the type stays 3連単.
                        foreach (var tt in new[] { "3連単", "3連複", "馬単", "馬連", "ワイド", "枠連", "単勝", "複勝" })
                        {
                            if (title.Contains(tt)) { ticketType = tt; break; }
                        }

                        string inputDisp = m.Groups[6].Value.Trim();
                        int amount = 100;
                        // Commas are stripped, so "1,000" becomes 1000; an unparseable or zero
                        // amount leaves the default of 100.
                        if (int.TryParse(m.Groups[7].Value.Replace(",", "").Trim(), out int amt) && amt > 0) amount = amt;

                        // The id is yyyyMMdd, the two-digit venue code and the two-digit race
                        // number; 阪神11R gives today's date followed by "0911", 12 characters in
                        // all.
                        string raceId = DateTime.Today.ToString("yyyyMMdd") + jyoCode + raceNum.ToString("D2");

                        // タイトルと入力内容から買い目を展開
                        var combinedText = title + " " + inputDisp;
                        // The マルチ flag is taken from the title and the input line together,
                        // because either one may carry it.
                        bool isMulti = combinedText.Contains("マルチ");
                        
                        var h1 = new List<int>();
                        var h2 = new List<int>();
                        var h3 = new List<int>();

                        // 「馬１」「馬２」「馬３」（枠）形式
                        var mT1 = Regex.Match(inputDisp, @"(?:馬１|枠１)[：:\s]*([^\n馬枠軸相手]+)");
                        var mT2 = Regex.Match(inputDisp, @"(?:馬２|枠２)[：:\s]*([^\n馬枠軸相手]+)");
                        var mT3 = Regex.Match(inputDisp, @"(?:馬３|枠３)[：:\s]*([^\n馬枠軸相手]+)");
                        // Each labeled capture stops at a newline or at the next 馬, 枠, 軸 or 相手
                        // character, so "馬１：1 馬２：5 6" gives h1 [1] and h2 [5, 6].
                        if (mT1.Success) h1 = ExtractNumbersFromStr(mT1.Groups[1].Value);
                        if (mT2.Success) h2 = ExtractNumbersFromStr(mT2.Groups[1].Value);
                        if (mT3.Success) h3 = ExtractNumbersFromStr(mT3.Groups[1].Value);

                        // 「軸」「１着」「２着」「３着」「相手」形式
                        var mA1 = Regex.Match(inputDisp, @"(?:軸馬|軸枠|軸|１着|1着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");
                        var mA2 = Regex.Match(inputDisp, @"(?:２着|2着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");
                        var mA3 = Regex.Match(inputDisp, @"(?:相手|３着|3着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");
                        
                        // Axis and finish-position labels fill a list only when the 馬/枠 labels
                        // left it empty. The lookahead ends a capture before the next "N着" label,
                        // so "1着：3 2着：5 6" gives h1 [3] and h2 [5, 6].
                        if (h1.Count == 0 && mA1.Success) h1 = ExtractNumbersFromStr(mA1.Groups[1].Value);
                        if (h2.Count == 0 && mA2.Success) h2 = ExtractNumbersFromStr(mA2.Groups[1].Value);
                        if (h3.Count == 0 && mA3.Success) h3 = ExtractNumbersFromStr(mA3.Groups[1].Value);

                        // 指定がなければ入力内容の数字をすべて使う
                        if (h1.Count == 0)
                        {
                            // With no labels at all, every number on the input line becomes h1,
                            // which is what box bets rely on.
                            h1 = ExtractNumbersFromStr(inputDisp);
                        }

                        // 末尾の「14組」などの組数が馬番として誤抽出されることを防ぐ
                        var boxCountMatch = Regex.Match(inputDisp, @"(\d+)\s*組");
                        // Only h1's last entry is dropped, and only when it equals the 組 count.
                        // For example, "1 2 3 4 5 10 組" extracts [1, 2, 3, 4, 5, 10], which is
                        // trimmed to [1, 2, 3, 4, 5].
                        int boxCount = 0;
                        if (boxCountMatch.Success && int.TryParse(boxCountMatch.Groups[1].Value, out int bc))
                        {
                            boxCount = bc;
                            if (h1.Count > 0 && h1.Last() == bc) h1.RemoveAt(h1.Count - 1);
                        }

                        // The title and input text are passed as the method and the method id is
                        // empty, so only keywords in the text choose box, formation or nagashi
                        // expansion.
                        var expanded = ExpandBetTickets(ticketType, combinedText, "", isMulti, h1, h2, h3);
                        int ticketCount = expanded.Count;
                        
                        int amtPerTicket = amount;
                        // The total is divided only if the split is exact and gives at least 100
                        // per ticket. For example, a box of five horses for 3連複 gives 10 tickets,
                        // and 1000 yields 100 each. With 1000 over 7 tickets, no exact split
                        // exists, so each ticket keeps the full 1000.
                        if (ticketCount > 1)
                        {
                            // A stated 組 count takes priority over the expanded ticket count as
                            // the divisor.
                            if (boxCount > 0 && amount >= boxCount * 100 && amount % boxCount == 0)
                            {
                                amtPerTicket = amount / boxCount;
                            }
                            else if (amount >= ticketCount * 100 && amount % ticketCount == 0)
                            {
                                amtPerTicket = amount / ticketCount;
                            }
                            else
                            {
                                amtPerTicket = amount;
                            }
                            if (amtPerTicket <= 0) amtPerTicket = 100;
                        }
                        else
                        {
                            amtPerTicket = amount;
                        }

                        // Adds one bet per expanded ticket; an empty expansion adds nothing for
                        // this block.
                        foreach (var expBet in expanded)
                        {
                            bets.Add(new ParsedBet
                            {
                                RaceId = raceId,
                                RaceDate = targetDateStr,
                                JyoName = jyoName,
                                RaceNum = raceNum,
                                RaceName = $"{jyoName}{raceNum}R",
                                TicketType = ticketType,
                                BetNumbers = expBet,
                                Amount = amtPerTicket
                            });
                        }
                    }

                    // When blocks matched but none expanded to a ticket, control falls through to
                    // the single-bet fallback below.
                    if (bets.Count > 0) return bets;
                }

                // フォールバック解析
                string jyoNameFallback = "東京";
                // Each field of the fallback bet starts at a default (東京, race 11, 3連単, 100 yen,
                // 1-2-3) and is replaced only when its pattern is found.
                string jyoCodeFallback = "05";
                foreach (var kvp in jyoDict)
                {
                    if (text.Contains(kvp.Key))
                    {
                        jyoNameFallback = kvp.Key;
                        jyoCodeFallback = kvp.Value;
                        break;
                    }
                }

                int raceNumFb = 11;
                // Takes the first "NR" or "Nレース" anywhere in the raw text, for example "阪神 11R"
                // gives 11.
                var raceMatchFb = Regex.Match(text, @"(\d{1,2})\s*(?:R|レース)");
                if (raceMatchFb.Success && int.TryParse(raceMatchFb.Groups[1].Value, out int rNumFb))
                    raceNumFb = rNumFb;

                string ticketTypeFb = "3連単";
                // Both half-width and full-width 3 variants are searched, and the stored type is
                // always normalized to the half-width form.
                foreach (var tt in new[] { "3連単", "３連単", "3連複", "３連複", "馬単", "馬連", "ワイド", "枠連", "単勝", "複勝" })
                {
                    if (text.Contains(tt))
                    {
                        ticketTypeFb = tt.Replace("３", "3");
                        break;
                    }
                }

                int amountFb = 100;
                // A labeled total such as "合計金額：2,000円" is preferred; otherwise the first number
                // before 円 anywhere in the text is used.
                var amountMatchFb = Regex.Match(text, @"(?:合計金額|合計|投票金額|購入金額|金額)[：:\s]*([0-9,]+)\s*円");
                if (!amountMatchFb.Success) amountMatchFb = Regex.Match(text, @"([0-9,]+)\s*円");
                if (amountMatchFb.Success && int.TryParse(amountMatchFb.Groups[1].Value.Replace(",", ""), out int amtFb) && amtFb > 0) amountFb = amtFb;

                string betNumsFb = "1-2-3";
                // Takes the first run of numbers joined by -, －, = or →. Each part is re-formatted
                // through int, so "01 － 05" becomes "1-5".
                var numMatchFb = Regex.Match(text, @"(\d{1,2}(?:\s*[-－=→]\s*\d{1,2})+)");
                if (numMatchFb.Success)
                {
                    string[] parts = numMatchFb.Groups[1].Value.Split(new[] { '-', '－', '=', '→', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                        if (int.TryParse(parts[i].Trim(), out int p)) parts[i] = p.ToString();
                    betNumsFb = string.Join("-", parts);
                }

                string raceIdFb = DateTime.Today.ToString("yyyyMMdd") + jyoCodeFallback + raceNumFb.ToString("D2");

                // The fallback path always adds exactly one bet.
                bets.Add(new ParsedBet
                {
                    RaceId = raceIdFb,
                    RaceDate = targetDateStr,
                    JyoName = jyoNameFallback,
                    RaceNum = raceNumFb,
                    RaceName = $"{jyoNameFallback}{raceNumFb}R",
                    TicketType = ticketTypeFb,
                    BetNumbers = betNumsFb,
                    Amount = amountFb
                });
            }
            catch {}

            return bets;
        }

        // ========================================================
        // 入力形式別の買い目展開
        // ========================================================

        // 組み合わせ（Combinations C(n, r)）生成ヘルパー
        private static List<List<int>> GetCombinations(List<int> list, int r)
        {
            // Chooses indices in increasing order, so each r-subset appears once, in input order.
            // For example, [1, 2, 3, 4] with r = 3 gives 1-2-3, 1-2-4, 1-3-4 and 2-3-4. When r
            // exceeds the list length, the result is empty.
            var result = new List<List<int>>();
            void Helper(int start, List<int> current)
            {
                if (current.Count == r)
                {
                    // A copy is stored because current is mutated again as the recursion
                    // backtracks.
                    result.Add(new List<int>(current));
                    return;
                }
                for (int i = start; i < list.Count; i++)
                {
                    current.Add(list[i]);
                    Helper(i + 1, current);
                    current.RemoveAt(current.Count - 1);
                }
            }
            Helper(0, new List<int>());
            return result;
        }

        // 順列（Permutations P(n, r)）生成ヘルパー
        private static List<List<int>> GetPermutations(List<int> list, int r)
        {
            // Excludes values already used rather than indices, so equal values in the input count
            // once. For example, [1, 2, 3] with r = 2 gives six ordered pairs: 1-2, 1-3, 2-1, 2-3,
            // 3-1 and 3-2.
            var result = new List<List<int>>();
            void Helper(List<int> current, HashSet<int> used)
            {
                if (current.Count == r)
                {
                    result.Add(new List<int>(current));
                    return;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    if (!used.Contains(list[i]))
                    {
                        used.Add(list[i]);
                        current.Add(list[i]);
                        Helper(current, used);
                        current.RemoveAt(current.Count - 1);
                        used.Remove(list[i]);
                    }
                }
            }
            Helper(new List<int>(), new HashSet<int>());
            return result;
        }

        // フォーメーション展開（3連単/3連複/馬単/馬連）
        private static List<string> ExpandTrifectaFormation(List<int> h1, List<int> h2, List<int> h3)
        {
            // Builds ordered first-second-third tickets and skips any that repeat a horse. For
            // example, h1 [1], h2 [2, 3] and h3 [2, 3, 4] give 1-2-3, 1-2-4, 1-3-2 and 1-3-4.
            var tickets = new List<string>();
            foreach (var a in h1)
            {
                foreach (var b in h2)
                {
                    if (b == a) continue;
                    foreach (var c in h3)
                    {
                        if (c != a && c != b) tickets.Add($"{a}-{b}-{c}");
                    }
                }
            }
            return tickets;
        }

        private static List<string> ExpandTrioFormation(List<int> h1, List<int> h2, List<int> h3)
        {
            // Numbers are sorted before joining, so the same three horses reached from different
            // columns collapse into one ticket. For example, 1-2-3 and 2-1-3 both become "1-2-3".
            // The sort is numeric, so 2, 10, 11 stays 2-10-11. The output order follows HashSet
            // enumeration.
            var result = new HashSet<string>();
            foreach (var a in h1)
            {
                foreach (var b in h2)
                {
                    if (b == a) continue;
                    foreach (var c in h3)
                    {
                        if (c != a && c != b)
                        {
                            var triple = new List<int> { a, b, c };
                            triple.Sort();
                            result.Add(string.Join("-", triple));
                        }
                    }
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// Ordered pairs, first from h1 and second from h2, excluding a horse paired with itself.
        /// </summary>
        private static List<string> ExpandExactaFormation(List<int> h1, List<int> h2)
        {
            var tickets = new List<string>();
            foreach (var a in h1)
            {
                foreach (var b in h2)
                {
                    if (b != a) tickets.Add($"{a}-{b}");
                }
            }
            return tickets;
        }

        /// <summary>
        /// Unordered pairs: each pair is sorted and deduplicated, so 3-1 and 1-3 yield the single
        /// ticket "1-3".
        /// </summary>
        private static List<string> ExpandQuinellaFormation(List<int> h1, List<int> h2)
        {
            var result = new HashSet<string>();
            foreach (var a in h1)
            {
                foreach (var b in h2)
                {
                    if (b != a)
                    {
                        var pair = new List<int> { a, b };
                        pair.Sort();
                        result.Add(string.Join("-", pair));
                    }
                }
            }
            return result.ToList();
        }

        // 文字列を解析してスペース/改行を無視し、数字のみを抽出
        private static List<int> ExtractNumbersFromStr(string text)
        {
            // Keeps standalone one- or two-digit numbers from 1 to 18, without duplicates and in
            // first-seen order. For example, "1,5,20,5" gives [1, 5]. A three-digit run such as
            // "100" contributes nothing, because no word boundary falls inside it.
            var numbers = new List<int>();
            var matches = Regex.Matches(text, @"\b(\d{1,2})\b");
            foreach (Match m in matches)
            {
                if (int.TryParse(m.Value, out int v) && v >= 1 && v <= 18)
                {
                    if (!numbers.Contains(v)) numbers.Add(v);
                }
            }
            return numbers;
        }

        // JSON配列のプロパティから馬番リストを抽出
        private static List<int> ExtractHorseListFromElement(JsonElement item, string propName)
        {
            // Expects the property to be an array of strings such as ["3","12"]. A missing
            // property gives an empty list, and values outside 1–18 or repeated values are
            // dropped.
            var list = new List<int>();
            if (item.TryGetProperty(propName, out var el))
            {
                foreach (var v in el.EnumerateArray())
                {
                    string? s = v.GetString();
                    if (int.TryParse(s ?? "", out int num) && num >= 1 && num <= 18)
                    {
                        if (!list.Contains(num)) list.Add(num);
                    }
                }
            }
            return list;
        }

        // 券種・方式別に買い目を展開
        private static List<string> ExpandBetTickets(string ticketType, string method, string methodId, bool isMulti, List<int> h1, List<int> h2, List<int> h3)
        {
            // Checks are made in a fixed order: box first, then formation, then nagashi, and
            // finally a single ticket joining all the numbers. Text keywords and methodId codes
            // can each select a mode.
            var tickets = new List<string>();
            string t = ticketType.Replace("３", "3").Trim();
            
            // 1. 方式に「ボックス」「BOX」が含まれる場合（順不同の全組み合わせ）
            if (method.Contains("ボックス") || method.IndexOf("BOX", StringComparison.OrdinalIgnoreCase) >= 0 || methodId == "2")
            {
                // A box uses the first non-empty group. For 単勝, 複勝 and other unlisted types, each
                // number becomes its own ticket.
                var boxNums = h1.Count > 0 ? h1 : (h2.Count > 0 ? h2 : h3);
                if (t == "3連単") return GetPermutations(boxNums, 3).Select(p => string.Join("-", p)).ToList();
                if (t == "3連複") return GetCombinations(boxNums, 3).Select(c => string.Join("-", c)).ToList();
                if (t == "馬単") return GetPermutations(boxNums, 2).Select(p => string.Join("-", p)).ToList();
                if (t == "馬連" || t == "ワイド" || t == "枠連") return GetCombinations(boxNums, 2).Select(c => string.Join("-", c)).ToList();
                return boxNums.Select(h => h.ToString()).ToList();
            }

            // 2. フォーメーション
            if (method.Contains("フォーメーション") || methodId == "1")
            {
                // Formation expansion for types not listed here returns h1's numbers as single
                // tickets.
                if (t == "3連単") return ExpandTrifectaFormation(h1, h2, h3);
                if (t == "3連複") return ExpandTrioFormation(h1, h2, h3);
                if (t == "馬単") return ExpandExactaFormation(h1, h2);
                if (t == "馬連" || t == "ワイド" || t == "枠連") return ExpandQuinellaFormation(h1, h2);
                return h1.Select(h => h.ToString()).ToList();
            }

            // 3. ながし（通常・軸1頭・軸2頭・マルチ）
            bool isPattern = method.Contains("ながし") || method.Contains("流し") || methodId == "3" || methodId == "4" || methodId == "5" || methodId == "6" || methodId == "7" || methodId == "8" || methodId == "9" || methodId == "A";
            // Codes 9 and A, or the マルチ keyword, turn on multi, which adds every finishing order
            // of each chosen set.
            bool multi = isMulti || method.Contains("マルチ") || methodId == "9" || methodId == "A";

            if (isPattern)
            {
                // a. 馬連・ワイド・枠連
                if (t == "馬連" || t == "ワイド" || t == "枠連")
                {
                    // Every axis in h1 is paired with every partner in h2, sorted and
                    // deduplicated. For example, axis 3 with partners [1, 5] gives 1-3 and 3-5.
                    var res = new HashSet<string>();
                    foreach (var axis in h1)
                    {
                        foreach (var p in h2)
                        {
                            if (p != axis)
                            {
                                var pair = new List<int> { axis, p };
                                pair.Sort();
                                res.Add(string.Join("-", pair));
                            }
                        }
                    }
                    return res.ToList();
                }

                // b. 馬単
                if (t == "馬単")
                {
                    // The axis goes first by default and second for a 2着 nagashi; multi adds both
                    // orders. For example, axis 3 with partners [1, 5] under multi gives 3-1, 1-3,
                    // 3-5 and 5-3.
                    var res = new HashSet<string>();
                    bool is2ndAxis = method.Contains("2着") || method.Contains("２着") || methodId == "4";
                    foreach (var m1 in h1)
                    {
                        foreach (var m2 in h2)
                        {
                            if (m2 == m1) continue;
                            if (multi)
                            {
                                res.Add($"{m1}-{m2}");
                                res.Add($"{m2}-{m1}");
                            }
                            else if (is2ndAxis)
                            {
                                res.Add($"{m2}-{m1}");
                            }
                            else
                            {
                                res.Add($"{m1}-{m2}");
                            }
                        }
                    }
                    return res.ToList();
                }

                // c. 3連複
                if (t == "3連複")
                {
                    // Two-axis mode applies when the text or code says so, or when h1 holds two or
                    // more horses. It pairs the first two axes with each other partner. For
                    // example, h1 [2, 7] and h2 [1, 2, 9] give 1-2-7 and 2-7-9, with 2 skipped
                    // because it is an axis.
                    var res = new HashSet<string>();
                    if (method.Contains("軸2頭") || method.Contains("軸２頭") || methodId == "6" || methodId == "A" || h1.Count >= 2)
                    {
                        var firstTwo = new List<int>(h1);
                        var others = new List<int>(h2);
                        // With one horse each in h1 and h2 plus a non-empty h3, the axes come from
                        // h1 and h2 and the partners from h3.
                        if (h1.Count == 1 && h2.Count == 1 && h3.Count > 0)
                        {
                            firstTwo = new List<int> { h1[0], h2[0] };
                            others = new List<int>(h3);
                        }
                        if (firstTwo.Count >= 2)
                        {
                            var a1 = firstTwo[0];
                            var a2 = firstTwo[1];
                            foreach (var p in others)
                            {
                                if (p != a1 && p != a2)
                                {
                                    var triple = new List<int> { a1, a2, p };
                                    triple.Sort();
                                    res.Add(string.Join("-", triple));
                                }
                            }
                        }
                    }
                    else
                    {
                        // With one axis, the axis (1 if h1 is empty) is joined with every pair of
                        // partners. For example, axis 4 and h2 [1, 2, 3] give 1-2-4, 1-3-4 and
                        // 2-3-4.
                        int axis = h1.Count > 0 ? h1[0] : 1;
                        foreach (var pair in GetCombinations(h2, 2))
                        {
                            if (!pair.Contains(axis))
                            {
                                var triple = new List<int> { axis, pair[0], pair[1] };
                                triple.Sort();
                                res.Add(string.Join("-", triple));
                            }
                        }
                    }
                    return res.ToList();
                }

                // d. 3連単
                if (t == "3連単")
                {
                    // The flags set which finishing positions the two axes hold: 1・2 means first
                    // and second, 1・3 means first and third, and 2・3 means second and third.
                    var res = new HashSet<string>();
                    bool axis1_2 = method.Contains("1・2") || method.Contains("１・２") || methodId == "6";
                    bool axis1_3 = method.Contains("1・3") || method.Contains("１・３") || methodId == "7";
                    bool axis2_3 = method.Contains("2・3") || method.Contains("２・３") || methodId == "8";
                    bool axis2head = axis1_2 || axis1_3 || axis2_3 || method.Contains("軸2頭") || method.Contains("軸２頭") || methodId == "A";

                    bool is2ndOnly = method.Contains("2着") || method.Contains("２着") || methodId == "4";
                    bool is3rdOnly = method.Contains("3着") || method.Contains("３着") || methodId == "5";

                    if (axis2head)
                    {
                        // Axes default to 1 and 2. Partners come from h3, or else from h2 after
                        // its first entry. When h1 has at least two horses, those two become the
                        // axes and all of h2 becomes the partners.
                        int a1 = h1.Count > 0 ? h1[0] : 1;
                        int a2 = h2.Count > 0 ? h2[0] : 2;
                        var others = h3.Count > 0 ? h3 : (h2.Count > 1 ? h2.Skip(1).ToList() : new List<int>());
                        if (h1.Count >= 2)
                        {
                            a1 = h1[0];
                            a2 = h1[1];
                            others = h2;
                        }

                        foreach (var k in others)
                        {
                            if (k != a1 && k != a2)
                            {
                                if (multi)
                                {
                                    var current = new List<int>();
                                    current.Add(a1);
                                    current.Add(a2);
                                    current.Add(k);
                                    foreach (var p in GetPermutations(current, 3))
                                    {
                                        res.Add(string.Join("-", p));
                                    }
                                }
                                else
                                {
                                    // Without multi, the partner takes the one position the axes
                                    // leave free. Axes 1 and 2 with partner 5 give 1-2-5 for 1・2,
                                    // 1-5-2 for 1・3 and 5-1-2 for 2・3.
                                    if (axis1_2) res.Add($"{a1}-{a2}-{k}");
                                    else if (axis1_3) res.Add($"{a1}-{k}-{a2}");
                                    else if (axis2_3) res.Add($"{k}-{a1}-{a2}");
                                    else res.Add($"{a1}-{a2}-{k}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-axis nagashi uses every ordered pair of distinct h2 entries. For
                        // example, axis 1 with h2 [2, 3] gives 1-2-3 and 1-3-2, or 2-1-3 and 3-1-2
                        // for a 2着 nagashi. Under multi it gives all six orders once, because the
                        // set removes repeats.
                        int axis = h1.Count > 0 ? h1[0] : 1;
                        for (int ji = 0; ji < h2.Count; ji++)
                        {
                            for (int ki = 0; ki < h2.Count; ki++)
                            {
                                if (ji == ki) continue;
                                int j = h2[ji];
                                int k = h2[ki];
                                if (j != axis && k != axis)
                                {
                                    if (multi)
                                    {
                                        var current = new List<int>();
                                        current.Add(axis);
                                        current.Add(j);
                                        current.Add(k);
                                        foreach (var p in GetPermutations(current, 3))
                                        {
                                            res.Add(string.Join("-", p));
                                        }
                                    }
                                    else
                                    {
                                        // For a 2着 nagashi the axis goes in the middle, for a 3着
                                        // nagashi it goes last, and otherwise it goes first.
                                        if (is2ndOnly) res.Add($"{j}-{axis}-{k}");
                                        else if (is3rdOnly) res.Add($"{j}-{k}-{axis}");
                                        else res.Add($"{axis}-{j}-{k}");
                                    }
                                }
                            }
                        }
                    }
                    return res.ToList();
                }
            }

            // When no mode matched, or a nagashi type has no branch above, every number from h1,
            // h2 and h3 is joined into one ticket; an empty input gives an empty list.
            var raw = new List<int>();
            raw.AddRange(h1);
            if (h2.Count > 0) raw.AddRange(h2);
            if (h3.Count > 0) raw.AddRange(h3);
            if (raw.Count > 0) return new List<string> { string.Join("-", raw) };
            return tickets;
        }

        /// <summary>
        /// Disposes the components container that InitializeComponent creates, but only on the
        /// disposing path; the null check covers a form whose components were never created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container that Dispose releases and sets the form's base size and
        /// scaling.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }

        /// <summary>
        /// Passes a fixed web address to the shell so the system's default handler opens it.
        /// UseShellExecute must be true for a URL to launch on .NET Core and later, where it
        /// defaults to false. Any exception from the launch is discarded.
        /// </summary>
        internal static void OpenJraLiveStream()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.youtube.com/@jraofficial/live") { UseShellExecute = true });
            }
            catch { }
        }
    }
}
