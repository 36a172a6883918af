/*
 * Pulls the bets in the page's cart out of the embedded WebView2 browser and turns each into one
 * or more ParsedBet records, each carrying a per-ticket price. A script run inside the page
 * returns a JSON string tagged with a mode, either built from Angular row data or scraped from
 * table cells. The C# side decodes that string and maps course names to two-digit codes. It builds
 * a race id from today's date, the course code and the race number, and hands the horse lists to
 * ExpandBetTickets so that each ticket becomes its own record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix;

public partial class Form1 : Form
{
    /// <summary>
    /// Reads the cart in two ways: from the Angular scope of each bet row first, and from the table
    /// DOM if that fails. Any exception returns an empty list, never part of the cart.
    /// </summary>
    private async Task<List<ParsedBet>> ExtractAngularBetsAsync()
    {
        // The list stays empty when there is no browser, when the script finds nothing, or when
        // parsing fails.
        var results = new List<ParsedBet>();
        // Without a CoreWebView2 the script cannot run, so the method returns before doing any
        // work.
        if (_webView?.CoreWebView2 == null) return results;

        try
        {
            // In the angular branch, horse picks are objects keyed by number whose truthy values
            // mark selections, so filtered Object.keys gives the chosen numbers as strings. The
            // unit price takes the first positive of unit, unitPrice or price, and values under
            // 100 are read as hundreds (5 becomes 500); failing those, it uses amount divided by
            // the set count. Row text "各 N円" then overrides the price. Otherwise, when the price
            // is still 100 or less, the first "N円" is divided by the count, so 1,200円 over 6 sets
            // gives 200. Each branch swallows its own errors, so an Angular failure falls through
            // to the DOM scrape.
            string jsCode = @"
                (() => {
                    try {
                        const trs = document.querySelectorAll('tr[ng-repeat*=""oaBetData""]');
                        if (window.angular && trs.length > 0) {
                            const results = [];
                            for (let i = 0; i < trs.length; i++) {
                                const scope = window.angular.element(trs[i]).scope();
                                const bet = scope?.oNb;
                                if (bet) {
                                    const h1 = bet.horseCombi?.horse1 ? Object.keys(bet.horseCombi.horse1).filter(k => bet.horseCombi.horse1[k]) : [];
                                    const h2 = bet.horseCombi?.horse2 ? Object.keys(bet.horseCombi.horse2).filter(k => bet.horseCombi.horse2[k]) : [];
                                    const h3 = bet.horseCombi?.horse3 ? Object.keys(bet.horseCombi.horse3).filter(k => bet.horseCombi.horse3[k]) : [];
                                     // 単価の抽出: unit / unitPrice / price / amount
                                     let uVal = 100;
                                     if (bet.unit && Number(bet.unit) > 0) {
                                         let n = Number(bet.unit);
                                         uVal = n < 100 ? n * 100 : n;
                                     }
                                     else if (bet.unitPrice && Number(bet.unitPrice) > 0) {
                                         let n = Number(bet.unitPrice);
                                         uVal = n < 100 ? n * 100 : n;
                                     }
                                     else if (bet.price && Number(bet.price) > 0) {
                                         let n = Number(bet.price);
                                         uVal = n < 100 ? n * 100 : n;
                                     }
                                     else if (bet.amount && Number(bet.amount) > 0) {
                                         const c = (bet.horseSetNum || bet.count || 1);
                                         uVal = Math.floor(Number(bet.amount) / c);
                                     }

                                     // tr.innerText からも「各 〇〇円」の単価を最優先で取得
                                     const trText = trs[i].innerText || '';
                                     const mKaku = trText.match(/各\s*([0-9,]+)\s*円/);
                                     if (mKaku) {
                                         const kNum = parseInt(mKaku[1].replace(/,/g, ''), 10);
                                         if (kNum > 0) uVal = kNum;
                                     } else {
                                         const mYen = trText.match(/([0-9,]+)\s*円/);
                                         if (mYen) {
                                             const yNum = parseInt(mYen[1].replace(/,/g, ''), 10);
                                             if (yNum > 0 && uVal <= 100) {
                                                 const c = (bet.horseSetNum || bet.count || 1);
                                                 uVal = Math.floor(yNum / c);
                                             }
                                         }
                                     }

                                    results.push({
                                        jyo: bet.course?.name || '',
                                        race: bet.race || 0,
                                        type: bet.type?.name || '',
                                        method: bet.method?.name || '',
                                        methodId: bet.method?.id || '',
                                        multiFlag: !!(bet.multiFlag || bet.bMulti || bet.bMultiFlag),
                                        horses1: h1,
                                        horses2: h2,
                                        horses3: h3,
                                        unit: uVal,
                                        rawAmount: bet.amount || 0,
                                        count: bet.horseSetNum || bet.count || 1
                                    });
                                }
                            }
                            if (results.length > 0) return JSON.stringify({ mode: 'angular', bets: results });
                        }
                    } catch(e) {}

                    try {
                        const trs = document.querySelectorAll('.table-ipat tbody tr, table tbody tr');
                        if (trs.length > 0) {
                            const results = [];
                            for (let i = 0; i < trs.length; i++) {
                                const tr = trs[i];
                                const voteContent = tr.querySelector('.vote-content')?.textContent?.trim() || '';
                                const printOnly = tr.querySelector('.combi .print-only')?.textContent?.trim() || '';
                                const combiText = tr.querySelector('.combi')?.textContent?.trim() || '';
                                
                                // 金額セルの特定: class='amount' や '円' を含むセル、または後ろの列を走査
                                let amountText = '';
                                const tds = tr.querySelectorAll('td');
                                for (let j = 0; j < tds.length; j++) {
                                    const t = tds[j].textContent.trim();
                                    if (t.indexOf('円') >= 0 || tds[j].className.indexOf('amount') >= 0 || tds[j].className.indexOf('price') >= 0) {
                                        amountText = t;
                                    }
                                }
                                if (!amountText && tds.length >= 5) {
                                    amountText = tds[4].textContent.trim();
                                }

                                if (voteContent || combiText || printOnly) {
                                    results.push({
                                        voteContent: voteContent,
                                        printOnly: printOnly,
                                        combiText: combiText,
                                        amountText: amountText,
                                        rowText: tr.innerText || ''
                                    });
                                }
                            }
                            if (results.length > 0) return JSON.stringify({ mode: 'dom', rows: results });
                        }
                    } catch(e) {}

                    return '';
                })()
            ";

            // ExecuteScriptAsync returns the script's value JSON-encoded, so the object text
            // arrives as a quoted JSON string literal and an empty return arrives as "\"\"".
            string rawResult = await _webView.ExecuteScriptAsync(jsCode);
            // This covers no value, a null result and the empty string the script returns when
            // neither reading found any rows.
            if (string.IsNullOrWhiteSpace(rawResult) || rawResult == "null" || rawResult == "\"\"") return results;

            string unescaped = "";
            try
            {
                // Deserializing to string strips the outer quotes and escapes to expose the inner
                // object text; if the result is not a string literal, the raw text is parsed as it
                // stands.
                unescaped = JsonSerializer.Deserialize<string>(rawResult) ?? rawResult;
            }
            catch
            {
                unescaped = rawResult;
            }

            // If this parse fails, the outer catch clears the list, so a malformed payload yields
            // no bets instead of throwing.
            using var doc = JsonDocument.Parse(unescaped);
            // A missing or unknown mode matches neither branch below, so nothing is added.
            string mode = doc.RootElement.TryGetProperty("mode", out var m) ? (m.GetString() ?? "") : "";
            // RaceDate and the date part of RaceId always come from the local machine's date, not
            // from the page.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Course names map to two-digit codes for the race id; a name not in the map falls
            // back to "05" in both branches.
            var courseMap = new Dictionary<string, string>
            {
                { "札幌", "01" }, { "函館", "02" }, { "福島", "03" }, { "新潟", "04" }, { "東京", "05" },
                { "中山", "06" }, { "中京", "07" }, { "京都", "08" }, { "阪神", "09" }, { "小倉", "10" }
            };

            if (mode == "angular")
            {
                if (doc.RootElement.TryGetProperty("bets", out var betsArr))
                {
                    foreach (var b in betsArr.EnumerateArray())
                    {
                        // The script sends '' when the course has no name, so JyoName can be empty
                        // while the code falls back to "05".
                        string jyo = b.GetProperty("jyo").GetString() ?? "東京";
                        string jyoCode = courseMap.ContainsKey(jyo) ? courseMap[jyo] : "05";
                        int raceNum = b.GetProperty("race").GetInt32();

                        string ticketTypeRaw = b.GetProperty("type").GetString() ?? "3連単";
                        // Full-width ３ is turned into ASCII 3 so that names like "３連単" match the
                        // list below.
                        string cleanType = ticketTypeRaw.Replace("３", "3");
                        string tkType = "3連単";
                        // The first entry contained in the type name wins, and the type defaults
                        // to 3連単 when none match.
                        string[] validTypes = { "3連単", "3連複", "馬単", "馬連", "ワイド", "枠連", "単勝", "複勝" };
                        foreach (var vt in validTypes)
                        {
                            if (cleanType.Contains(vt)) { tkType = vt; break; }
                        }

                        string method = b.GetProperty("method").GetString() ?? "";
                        string methodId = b.TryGetProperty("methodId", out var mid) ? (mid.GetString() ?? "") : "";
                        // The script sends multiFlag as a strict boolean, and a missing key counts
                        // as not multi.
                        bool isMulti = (b.TryGetProperty("multiFlag", out var mf) && mf.GetBoolean());

                        var h1 = ExtractHorseListFromElement(b, "horses1");
                        var h2 = ExtractHorseListFromElement(b, "horses2");
                        var h3 = ExtractHorseListFromElement(b, "horses3");

                        int unitPrice = 100;
                        if (b.TryGetProperty("unit", out var uEl))
                        {
                            // The unit arrives as a number, or as a numeric string that gets
                            // parsed; anything else keeps the default of 100.
                            if (uEl.ValueKind == JsonValueKind.Number) unitPrice = uEl.GetInt32();
                            else if (int.TryParse(uEl.GetString(), out int uInt)) unitPrice = uInt;
                        }
                        // This repeats the script's scaling, so 3 becomes 300; anything still
                        // under 100 (zero or negative) is then raised to 100.
                        if (unitPrice > 0 && unitPrice < 100) unitPrice = unitPrice * 100;
                        if (unitPrice < 100) unitPrice = 100;

                        // For example, 中山 race 11 gives the eight date digits followed by "0611".
                        string raceId = DateTime.Today.ToString("yyyyMMdd") + jyoCode + raceNum.ToString("D2");
                        // Each expanded string is one ticket, and every ticket from this bet gets
                        // the same per-ticket Amount.
                        var expandedTickets = ExpandBetTickets(tkType, method, methodId, isMulti, h1, h2, h3);

                        foreach (var ticketBetStr in expandedTickets)
                        {
                            results.Add(new ParsedBet
                            {
                                RaceId = raceId, RaceDate = today, JyoName = jyo, RaceNum = raceNum, RaceName = $"{jyo}{raceNum}R",
                                TicketType = tkType, BetNumbers = ticketBetStr, Amount = unitPrice
                            });
                        }
                    }
                }
            }
            else if (mode == "dom")
            {
                if (doc.RootElement.TryGetProperty("rows", out var rowsArr))
                {
                    foreach (var r in rowsArr.EnumerateArray())
                    {
                        // GetProperty throws on a missing key, but the script always writes these
                        // three keys, even when they are empty.
                        string voteContent = r.GetProperty("voteContent").GetString() ?? "";
                        string printOnly = r.GetProperty("printOnly").GetString() ?? "";
                        string combiText = r.GetProperty("combiText").GetString() ?? "";
                        // The print-only text is preferred when present, because the full combi
                        // cell may carry extra text.
                        string targetCombi = !string.IsNullOrWhiteSpace(printOnly) ? printOnly : combiText;

                        // Tokyo and "05" stay in place when voteContent names no known course.
                        string jyo = "東京"; string jyoCode = "05";
                        foreach (var pair in courseMap)
                        {
                            if (voteContent.Contains(pair.Key)) { jyo = pair.Key; jyoCode = pair.Value; break; }
                        }

                        // The race number is the first one or two digits before "R", and defaults
                        // to 11 when that is absent or does not parse.
                        var raceMatch = System.Text.RegularExpressions.Regex.Match(voteContent, @"(\d{1,2})R");
                        int raceNum = (raceMatch.Success && int.TryParse(raceMatch.Groups[1].Value, out int rn)) ? rn : 11;

                        // The type is taken from voteContent using the same list and default as
                        // the angular branch, but without the full-width digit replacement.
                        string tkType = "3連単";
                        string[] validTypes = { "3連単", "3連複", "馬単", "馬連", "ワイド", "枠連", "単勝", "複勝" };
                        foreach (var vt in validTypes)
                        {
                            if (voteContent.Contains(vt)) { tkType = vt; break; }
                        }

                        var h1 = new List<int>();
                        var h2 = new List<int>();
                        var h3 = new List<int>();

                        // Labels 馬１/枠１ through ３ use full-width digits; each capture runs up to a
                        // newline or the next label character, and ExtractNumbersFromStr reads the
                        // numbers from it.
                        var match1 = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:馬１|枠１)[：:\s]*([^\n馬枠軸相手]+)");
                        var match2 = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:馬２|枠２)[：:\s]*([^\n馬枠軸相手]+)");
                        var match3 = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:馬３|枠３)[：:\s]*([^\n馬枠軸相手]+)");

                        if (match1.Success) h1 = ExtractNumbersFromStr(match1.Groups[1].Value);
                        if (match2.Success) h2 = ExtractNumbersFromStr(match2.Groups[1].Value);
                        if (match3.Success) h3 = ExtractNumbersFromStr(match3.Groups[1].Value);

                        // These are fallback labels for axis or place layouts. The lookahead stops
                        // a capture at the next "N着", so in "1着 3 2着 5" the first position
                        // captures "3 " and not "3 2".
                        var jiku = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:軸馬|軸枠|軸|１着|1着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");
                        var aite1 = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:２着|2着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");
                        var aite2 = System.Text.RegularExpressions.Regex.Match(targetCombi, @"(?:相手|３着|3着)[：:\s]*((?:(?![１２３123]着)[^\n馬枠軸相手])+)");

                        // Fallback captures only fill positions that the 馬N/枠N labels left empty;
                        // 相手 feeds the third position.
                        if (h1.Count == 0 && jiku.Success) h1 = ExtractNumbersFromStr(jiku.Groups[1].Value);
                        if (h2.Count == 0 && aite1.Success) h2 = ExtractNumbersFromStr(aite1.Groups[1].Value);
                        if (h3.Count == 0 && aite2.Success) h3 = ExtractNumbersFromStr(aite2.Groups[1].Value);

                        // As a last resort, every number in the combination text goes into the
                        // first position.
                        if (h1.Count == 0) h1 = ExtractNumbersFromStr(targetCombi);

                        // 合計金額・最低単価の抽出
                        string amountText = r.TryGetProperty("amountText", out var aTxtEl) ? (aTxtEl.GetString() ?? "") : "";
                        string rowTextStr = r.TryGetProperty("rowText", out var rowEl) ? (rowEl.GetString() ?? "") : "";

                        // "各 N円" in the amount cell or the row text is already a per-ticket price,
                        // so it is used directly and skips the division below.
                        int parsedUnitPrice = 100; bool foundKakuPrice = false;
                        var kakuMatch = System.Text.RegularExpressions.Regex.Match(amountText + " " + rowTextStr, @"各\s*([0-9,]+)\s*円");
                        if (kakuMatch.Success && int.TryParse(kakuMatch.Groups[1].Value.Replace(",", ""), out int kVal) && kVal > 0)
                        { parsedUnitPrice = kVal; foundKakuPrice = true; }

                        if (!foundKakuPrice)
                        {
                            // Otherwise the search looks for a yen figure in the amount cell, then
                            // in the row text, then for any bare number in the amount cell; this
                            // figure may be a row total.
                            var yenMatch = System.Text.RegularExpressions.Regex.Match(amountText, @"計?\s*([0-9,]+)\s*円");
                            if (!yenMatch.Success) yenMatch = System.Text.RegularExpressions.Regex.Match(rowTextStr, @"計?\s*([0-9,]+)\s*円");
                            if (!yenMatch.Success) yenMatch = System.Text.RegularExpressions.Regex.Match(amountText, @"([0-9,]+)");
                            if (yenMatch.Success && int.TryParse(yenMatch.Groups[1].Value.Replace(",", ""), out int yVal) && yVal > 0)
                                parsedUnitPrice = yVal;
                        }

                        // Multi is detected by マルチ appearing in either the vote text or the
                        // combination text.
                        bool isMulti = voteContent.Contains("マルチ") || targetCombi.Contains("マルチ");
                        string raceId = DateTime.Today.ToString("yyyyMMdd") + jyoCode + raceNum.ToString("D2");

                        // The vote text is passed where the angular branch passes the method name,
                        // and the method id is empty.
                        var exTickets = ExpandBetTickets(tkType, voteContent, "", isMulti, h1, h2, h3);
                        int count = exTickets.Count;
                        int unitPrice = parsedUnitPrice;
                        // A total is split across tickets only when there is more than one ticket.
                        // The "N組" set count is preferred, with the ticket count as fallback, and
                        // only an exact split of at least 100 each is used: 1,800円 over 6組 gives
                        // 300. With 1,000円 over 3 tickets and no 組, 1000 % 3 is not zero, so the
                        // price stays 1000.
                        if (!foundKakuPrice && count > 1)
                        {
                            var setCountMatch = System.Text.RegularExpressions.Regex.Match(targetCombi + " " + rowTextStr, @"(\d+)\s*組");
                            int setCount = setCountMatch.Success && int.TryParse(setCountMatch.Groups[1].Value, out int nsv) && nsv > 0 ? nsv : count;
                            if (setCount > 0 && parsedUnitPrice >= setCount * 100 && parsedUnitPrice % setCount == 0)
                                unitPrice = parsedUnitPrice / setCount;
                            else if (parsedUnitPrice >= count * 100 && parsedUnitPrice % count == 0)
                                unitPrice = parsedUnitPrice / count;
                            else unitPrice = parsedUnitPrice;
                        }
                        // A non-positive result falls back to 100; a positive price under 100 is
                        // kept here, unlike in the angular branch.
                        if (unitPrice <= 0) unitPrice = 100;

                        foreach (var ticketBetStr in exTickets)
                        {
                            results.Add(new ParsedBet
                            {
                                RaceId = raceId, RaceDate = today, JyoName = jyo, RaceNum = raceNum, RaceName = $"{jyo}{raceNum}R",
                                TicketType = tkType, BetNumbers = ticketBetStr, Amount = unitPrice
                            });
                        }
                    }
                }
            }
        }
        catch { results.Clear(); }

        // On success this holds one record per expanded ticket across all rows; on any exception
        // it is empty.
        return results;
    }
}
