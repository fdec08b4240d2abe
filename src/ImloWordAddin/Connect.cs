/*
 * Word COM add-in that registers itself per user, supplies a ribbon whose buttons call the
 * handlers below, and sends document text as JSON to an HTTP service for spell checking, word and
 * sentence analysis, script conversion and a thesaurus. Every handler reads Word through the
 * late-bound `_app` set in OnConnection, calls Post, which tries each server in turn, and either
 * shows the reply in a message box or edits the document. Corrections flow from CheckRange (server
 * issues become Fix records with document offsets) through Locate and Apply. Apply logs each edit
 * in `_edits` so that later fixes, whose offsets were computed on the unedited text, can still be
 * found. Exceptions from any handler are caught in the Rb_ callbacks and shown by Err.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ImloWordAddin
{
    /// <summary>
    /// COM-visible add-in object; the AutoDual class interface lets the ribbon find the public Rb_
    /// methods by name through late binding.
    /// </summary>
    [ComVisible(true)]
    [Guid("7A3E2F10-6C4B-4D9E-9A21-1B2C3D4E5F60")]
    [ProgId("Imlo.WordAddin")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Pipe-separated base URLs that Post tries from left to right, stopping at the first one
        /// that answers; each must end with a slash because the API path is appended directly.
        /// </summary>
        const string SERVERS = "http://127.0.0.1/imlo/|https://imlo-server.example/imlo/";
        /// <summary>
        /// Word Application object held as late-bound `object` and used through `dynamic`; it is
        /// null before OnConnection and after OnDisconnection, and the handlers that check it show
        /// a "no document" message in that case.
        /// </summary>
        object _app;
        /// <summary>
        /// Edit log read by Now: entries are keyed by a fix's offset in the unedited text, so their
        /// order does not matter. For example, replacing 3 characters at 10 with 4 adds {10, +1},
        /// which moves a fix originally at 50 to 51.
        /// </summary>
        readonly List<int[]> _edits = new List<int[]>();   // [originalStart, lengthDelta] of applied fixes
        /// <summary>
        /// Report order for sentence roles; these use an ASCII apostrophe, and SentenceAnalyze maps
        /// the server's ʻ to ' before comparing, then back for display.
        /// </summary>
        static readonly string[] ROLES = { "Ega", "Kesim", "To'ldiruvchi", "Aniqlovchi", "Hol" };

        public Connect() { }

        // ---------- COM registration ----------
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Writes under HKCU, so the add-in is registered only for the current user; Word reads
            // LoadBehavior, FriendlyName and Description from this key.
            using (var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Office\Word\Addins\Imlo.WordAddin"))
            {
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord); // load at startup
                key.SetValue("FriendlyName", "Imlo — oʻzbek imlo");
                key.SetValue("Description", "Imlo: oʻzbekcha imlo, grammatika, yozuv va maʼnodoshlar");
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Passing false means a missing key is not an error; any other failure is swallowed so
            // unregistration still completes.
            try { Registry.CurrentUser.DeleteSubKey(
                @"Software\Microsoft\Office\Word\Addins\Imlo.WordAddin", false); } catch { }
        }

        // ---------- IDTExtensibility2 ----------
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        { _app = Application; }
        /// <summary>
        /// Dropping the reference makes later ribbon clicks take the `app == null` branch instead
        /// of calling into a closed Word.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom) { _app = null; }
        /// <summary>
        /// Required by IDTExtensibility2; these events need no work.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        // ---------- Ribbon XML ----------
        public string GetCustomUI(string RibbonID)
        {
            // Returns the same XML for every RibbonID. Each onAction value must match a public Rb_
            // method name exactly, or that button stops working.
            return "<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" +
                "<ribbon><tabs>" +
                "<tab id='imloTab' label='Imlo' insertAfterMso='TabHome'>" +
                "<group id='imloG1' label='Imlo — oʻzbek tili'>" +
                "<button id='imloFix' label='Imlo tuzatish' size='large' onAction='Rb_Tuzatish' imageMso='SpellingAndGrammar'/>" +
                "<button id='imloSyn' label='Maʼnodosh' size='large' onAction='Rb_Sinonim' imageMso='Thesaurus'/>" +
                "<button id='imloMorph' label='Soʻz tahlili' size='large' onAction='Rb_Tahlil' imageMso='ResearchPane'/>" +
                "<button id='imloSent' label='Gap tahlili' size='large' onAction='Rb_Gap' imageMso='ReviewDisplayForReview'/>" +
                "</group>" +
                "<group id='imloG2' label='Yozuvni oʻgirish'>" +
                "<button id='imloCyr' label='Кириллга' size='large' onAction='Rb_Kirill' imageMso='TranslationTranslateDocument'/>" +
                "<button id='imloLat' label='Lotinga' size='large' onAction='Rb_Lotin' imageMso='TranslationTranslateDocument'/>" +
                "<button id='imloNew' label='Yangi alifbo' size='large' onAction='Rb_Yangi' imageMso='TranslationTranslateDocument'/>" +
                "</group></tab></tabs></ribbon></customUI>";
        }

        /// <summary>
        /// Each callback ignores the ribbon control argument and turns any exception, whether from
        /// COM or the network, into a message box instead of letting it reach Word.
        /// </summary>
        public void Rb_Tuzatish(object c) { try { Correct(); } catch (Exception e) { Err(e); } }
        /// <summary>
        /// The strings passed to Convert go to the server unchanged as the translit target.
        /// </summary>
        public void Rb_Kirill(object c)   { try { Convert("cyrillic"); } catch (Exception e) { Err(e); } }
        public void Rb_Lotin(object c)    { try { Convert("latin"); } catch (Exception e) { Err(e); } }
        public void Rb_Yangi(object c)    { try { Convert("new"); } catch (Exception e) { Err(e); } }
        public void Rb_Sinonim(object c)  { try { Synonyms(); } catch (Exception e) { Err(e); } }
        public void Rb_Tahlil(object c)   { try { Analyze(); } catch (Exception e) { Err(e); } }
        public void Rb_Gap(object c)      { try { SentenceAnalyze(); } catch (Exception e) { Err(e); } }

        /// <summary>
        /// Analyzes a single word: it takes the trimmed selection, or the first word of the
        /// selection when that is empty or has a space, strips surrounding punctuation, posts it to
        /// "analyze", and formats only the first entry of "words".
        /// </summary>
        void Analyze()
        {
            dynamic app = _app;
            if (app == null || app.Documents.Count == 0) { System.Windows.Forms.MessageBox.Show("Hujjat ochilmagan.", "Imlo"); return; }
            string w = ((string)app.Selection.Text ?? "").Trim();
            // For example, a selection of "kitob ." has a space, so Words[1] gives "kitob ", which
            // is trimmed to "kitob".
            if (w.Length == 0 || w.IndexOf(' ') >= 0)
                w = ((string)app.Selection.Words[1].Text ?? "").Trim();
            w = w.Trim('.', ',', ';', ':', '!', '?', '"', '«', '»', '(', ')');
            if (w.Length == 0) { System.Windows.Forms.MessageBox.Show("Bitta soʻzni belgilang.", "Imlo"); return; }

            string res = Post("analyze", "{\"text\":\"" + J(w) + "\",\"python\":false}");
            if (res == null) { System.Windows.Forms.MessageBox.Show("Imlo dvigateliga ulanib boʻlmadi.", "Imlo"); return; }
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = json.Deserialize<Dictionary<string, object>>(res);
            System.Collections.ArrayList ws = null;
            // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
            // Dictionary<string, object>, which is why the code tests for those types throughout.
            if (root != null && root.TryGetValue("words", out var o) && o is System.Collections.ArrayList) ws = (System.Collections.ArrayList)o;
            if (ws == null || ws.Count == 0) { System.Windows.Forms.MessageBox.Show("Tahlil topilmadi.", "Imlo"); return; }
            var it = ws[0] as Dictionary<string, object>;
            var sb = new StringBuilder();
            sb.Append("«").Append(Str(it, "text")).Append("» — ").Append(Str(it, "posName")).Append("\n\n");
            sb.Append("Oʻzak: ").Append(Str(it, "root")).Append("\n");
            if (it.TryGetValue("morphemes", out var m) && m is System.Collections.ArrayList && ((System.Collections.ArrayList)m).Count > 0)
            {
                sb.Append("Qoʻshimchalar:\n");
                foreach (var x in (System.Collections.ArrayList)m)
                {
                    var mm = x as Dictionary<string, object>;
                    if (mm != null) sb.Append("   -").Append(Str(mm, "s")).Append("   ").Append(Str(mm, "name")).Append("\n");
                }
            }
            // Builds the derivation line as prefix, base and suffixes; for prefix {s:"p"}, base
            // "b" and parts [{s:"x", name:"n"}] it prints "p- (…) + b + -x (n)".
            if (it.TryGetValue("derivation", out var d) && d is Dictionary<string, object>)
            {
                var der = (Dictionary<string, object>)d;
                var parts = new List<string>();
                if (der.TryGetValue("parts", out var pobj) && pobj is System.Collections.ArrayList)
                    foreach (var pa in (System.Collections.ArrayList)pobj)
                        if (pa is Dictionary<string, object>) parts.Add("-" + Str((Dictionary<string, object>)pa, "s") + " (" + Str((Dictionary<string, object>)pa, "name") + ")");
                sb.Append("Yasalishi: ");
                if (der.TryGetValue("prefix", out var po) && po is Dictionary<string, object>)
                    sb.Append(Str((Dictionary<string, object>)po, "s")).Append("- (").Append(Str((Dictionary<string, object>)po, "name")).Append(") + ");
                sb.Append(Str(der, "base"));
                if (parts.Count > 0) sb.Append(" + ").Append(string.Join(" + ", parts.ToArray()));
                sb.Append("\n");
            }
            // Str turns a JSON boolean into "True" or "False", so these tests match server
            // booleans; a missing key gives "", and neither line is added.
            if (Str(it, "archaic") == "True") sb.Append("Eskirgan (mumtoz) shakl").Append(Str(it,"modern").Length > 0 ? " — hozirgi adabiy tilda: "+Str(it,"modern") : "").Append("\n");
            if (Str(it, "known") == "False") sb.Append("\nBu soʻz lugʻatda topilmadi.");
            System.Windows.Forms.MessageBox.Show(sb.ToString(), "Imlo — soʻz tahlili");
        }

        /// <summary>
        /// Shows only the exception message, without the stack trace.
        /// </summary>
        static void Err(Exception e) { System.Windows.Forms.MessageBox.Show(e.Message, "Imlo"); }

        // ---------- HTTP ----------
        string Post(string action, string jsonBody)
        {
            // The body is encoded once and reused for every server attempt.
            byte[] data = Encoding.UTF8.GetBytes(jsonBody);
            // Adds TLS 1.2 and 1.3 to the protocols already enabled; if the runtime rejects TLS
            // 1.3 with NotSupportedException, only TLS 1.2 is added.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            // Any exception on one server, such as a refused connection, the timeout, or an error
            // status (GetResponse throws WebException for those), is caught and the next base URL
            // is tried.
            foreach (var baseUrl in SERVERS.Split('|'))
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(baseUrl + "api.php?action=" + action);
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    // 20 seconds per server, so a call that fails on both can take about twice
                    // that.
                    req.Timeout = 20000;
                    req.UserAgent = "Imlo-Word-Addin/1.0";
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var r = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return r.ReadToEnd();
                }
                catch { }
            }
            // Null means no server answered; every caller treats it as a connection failure.
            return null;
        }

        /// <summary>
        /// Escapes text for a JSON string literal. Backslashes are doubled first so the ones added
        /// later are not doubled again. CR and tab become spaces and LF becomes a one-character
        /// escape, so each input character still decodes to exactly one character and server
        /// offsets match positions in the original text.
        /// </summary>
        static string J(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", "\\n").Replace("\t", " "); }

        /// <summary>
        /// Splits text into pieces of at most `max` characters whose concatenation equals `t`,
        /// which CheckRange relies on for offsets. A piece ends just after the last CR or LF in its
        /// window, or failing that the last space, or otherwise it is cut hard at `max`. An empty
        /// string gives an empty list.
        /// </summary>
        static List<string> Chunks(string t, int max = 18000)
        {
            var list = new List<string>();
            int i = 0;
            while (i < t.Length)
            {
                int take = Math.Min(max, t.Length - i);
                if (i + take < t.Length)
                {
                    // Searches backward over the current window only. For example, with 25000
                    // characters and a newline at 17990, the first piece is 17991 characters and
                    // the remaining 7009 form the last piece.
                    int br = t.LastIndexOfAny(new[] { '\r', '\n' }, i + take - 1, take);
                    // A result at or before `i` means no break was found, or the break was at the
                    // window start, which would give a one-character piece, so spaces are tried
                    // next.
                    if (br <= i) br = t.LastIndexOf(' ', i + take - 1, take);
                    // The break character stays with the current piece; if neither search
                    // succeeded, `take` remains `max`.
                    if (br > i) take = br - i + 1;
                }
                list.Add(t.Substring(i, take));
                i += take;
            }
            return list;
        }

        // strict word replace: match case, whole words only
        bool Replace(string oldW, string newW)
        {
            // Runs Word's Find over the whole document with match case, whole words only, forward
            // search, wrap continue (1) and replace all (2); it returns true when at least one
            // occurrence was found.
            dynamic app = _app;
            dynamic find = app.ActiveDocument.Content.Find;
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            return (bool)find.Execute(oldW, true, true, false, false, false, true, 1, false, newW, 2);
        }

        // ---------- Check ----------
        class Fix { public int Start; public string Text; public Dictionary<string, object> It; }

        /// <summary>
        /// True only when "sure" holds a JSON boolean true; a missing key or a string value gives
        /// false.
        /// </summary>
        static bool Sure(Dictionary<string, object> it) { return it.ContainsKey("sure") && it["sure"] is bool && (bool)it["sure"]; }

        /// <summary>
        /// Posts each chunk to "check" and converts chunk-relative issue starts to document offsets
        /// by adding the running offset, which starts at baseStart. If any chunk's request fails it
        /// returns null and the fixes already gathered are discarded. Issues without text, without
        /// string replacements, or without an integer start are skipped, so callers can index
        /// Reps(...)[0].
        /// </summary>
        List<Fix> CheckRange(string text, int baseStart)
        {
            var fixes = new List<Fix>();
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            int offset = baseStart;
            foreach (var ch in Chunks(text))
            {
                string res = Post("check", "{\"text\":\"" + J(ch) + "\",\"options\":{}}");
                if (res == null) return null;
                var root = json.Deserialize<Dictionary<string, object>>(res);
                if (root != null && root.TryGetValue("issues", out var o) && o is System.Collections.ArrayList)
                {
                    foreach (var x in (System.Collections.ArrayList)o)
                    {
                        var it = x as Dictionary<string, object>;
                        if (it == null || Str(it, "text").Length == 0 || Reps(it).Count == 0) continue;
                        if (!int.TryParse(Str(it, "start"), out int st)) continue;
                        // For example, with baseStart 0 and a first chunk of 17991 characters, an
                        // issue at 5 in the second chunk gets Start 17996.
                        fixes.Add(new Fix { Start = offset + st, Text = Str(it, "text"), It = it });
                    }
                }
                // This is valid only because Chunks concatenates back to the exact input.
                offset += ch.Length;
            }
            return fixes;
        }

        // ---------- Tuzatish ----------
        // position of a fix in the edited text after previously applied edits
        int Now(int orig)
        {
            // Only edits whose original start is strictly before `orig` shift it. With edits
            // {10,+2} and {40,-1}, orig 50 maps to 51, and orig 40 maps to 42 because the edit at
            // 40 itself is not counted.
            int d = orig;
            foreach (var e in _edits) if (e[0] < orig) d += e[1];
            return d;
        }

        // Avval joylashuv boʻyicha tekshiradi, mos kelmasa — atrofdagi eng yaqin mos matnni qidiradi.
        object Locate(Fix f)
        {
            // If the text at the shifted position no longer matches, it searches 80 characters on
            // each side for every ordinal occurrence and takes the one whose start is nearest the
            // expected start. It returns null when nothing matches.
            dynamic app = _app;
            dynamic doc = app.ActiveDocument;
            int st = Now(f.Start), total = (int)doc.Content.End;
            // The range must fit inside the document content; otherwise the code goes straight to
            // the nearby search.
            if (st >= 0 && st + f.Text.Length <= total)
            {
                dynamic ra = doc.Range(st, st + f.Text.Length);
                if ((string)ra.Text == f.Text) return ra;
            }
            // Clamped to the document, so `lo` may be 0 and `hi` may be the content end.
            int lo = Math.Max(0, st - 80), hi = Math.Min(total, st + f.Text.Length + 80);
            string seg = (string)doc.Range(lo, hi).Text ?? "";
            int best = -1, at = seg.IndexOf(f.Text, StringComparison.Ordinal);
            while (at >= 0)
            {
                // Only a strictly closer match replaces the current best, so on a tie the earlier
                // occurrence wins. For example, with st=100, lo=20 and a match at seg index 83,
                // the distance is 3.
                if (best < 0 || Math.Abs(lo + at - st) < Math.Abs(lo + best - st)) best = at;
                at = seg.IndexOf(f.Text, at + 1, StringComparison.Ordinal);
            }
            if (best < 0) return null;
            dynamic r2 = doc.Range(lo + best, lo + best + f.Text.Length);
            // Re-reads the chosen range to confirm Word returns the same text before it is handed
            // to the caller.
            return (string)r2.Text == f.Text ? r2 : null;
        }

        /// <summary>
        /// Replaces the located range and logs the change under the fix's original Start, so Now
        /// keeps working in unedited coordinates. Replacing "abc" with "" logs a delta of -3.
        /// Nothing is logged when the text cannot be found.
        /// </summary>
        bool Apply(Fix f, string rep)
        {
            dynamic rng = Locate(f);
            if (rng == null) return false;          // matn o‘zgargan — xavfsizlik
            rng.Text = rep;
            _edits.Add(new[] { f.Start, rep.Length - f.Text.Length });
            return true;
        }

        /// <summary>
        /// Checks the whole document. It applies the first replacement automatically for issues
        /// marked sure and for spelling issues whose first replacement contains a space. Every
        /// other issue is offered one at a time in the Ask dialog.
        /// </summary>
        void Correct()
        {
            dynamic app = _app;
            if (app == null || app.Documents.Count == 0) { System.Windows.Forms.MessageBox.Show("Hujjat ochilmagan.", "Imlo"); return; }

            // Butun hujjat matni
            dynamic content = app.ActiveDocument.Content;
            // The whole document text is sent, and content.Start is the base for the returned
            // offsets.
            var fixes = CheckRange((string)content.Text, (int)content.Start);
            if (fixes == null) { System.Windows.Forms.MessageBox.Show("Imlo dvigateliga ulanib boʻlmadi (internet yoki mahalliy dvigatel).", "Imlo"); return; }

            // Clears the log so offsets from this check are not shifted by edits from an earlier
            // run.
            _edits.Clear();
            int auto = 0;
            var ask = new List<Fix>();
            var deferred = new List<Fix>();
            foreach (var f in fixes)
            {
                string rep0 = Reps(f.It)[0];
                // The [0] index cannot fail because CheckRange drops issues that have no
                // replacements.
                if (Sure(f.It) || (Str(f.It, "cat") == "spelling" && rep0.IndexOf(' ') >= 0)) deferred.Add(f);
                else ask.Add(f);
            }
            // Applying from the end backwards means each edit sits after every fix still waiting,
            // so Now adds nothing for those and their original offsets stay exact.
            deferred.Sort((a, b) => b.Start.CompareTo(a.Start));
            foreach (var f in deferred) { if (Apply(f, Reps(f.It)[0])) auto++; }

            int corrected = 0;
            var chosen = new Dictionary<string, string>();   // bir xil so‘z — bir marta so‘raladi
            // Ascending order walks the user from the top of the document; Now adds the deltas of
            // any earlier edits, including the automatic ones.
            ask.Sort((a, b) => a.Start.CompareTo(b.Start));
            foreach (var f in ask)
            {
                bool spell = Str(f.It, "cat") == "spelling";
                // Reuses an answer only for spelling issues with exactly the same erroneous text;
                // this skips the dialog and the selection.
                if (spell && chosen.TryGetValue(f.Text, out string prev))
                { if (Apply(f, prev)) corrected++; continue; }
                dynamic rng = Locate(f);
                if (rng == null) continue;                   // matn o‘zgargan — o‘tkazib yuboriladi
                // xato so‘zni ekranda belgilaymiz
                rng.Select();
                string rep = Ask(f.Text, Str(f.It, "message"), Str(f.It, "hint"), Reps(f.It), out bool stop);
                // The Stop button or closing the dialog ends the whole pass; edits made so far
                // remain.
                if (stop) break;
                // Null means Skip; an unchanged answer needs no edit.
                if (rep == null || rep == f.Text) continue;
                // An empty answer deletes the word but is not remembered, so the next occurrence
                // is asked again.
                if (spell && rep.Length > 0) chosen[f.Text] = rep;
                if (Apply(f, rep)) corrected++;
            }
            // The count of user choices appears only when some issues were offered.
            System.Windows.Forms.MessageBox.Show((auto + " ta xato avtomatik tuzatildi" + (ask.Count > 0 ? ", " + corrected + " ta — siz tanlaganingizdek." : ".")), "Imlo");
        }

        /// <summary>
        /// Analyzes the selection when it has more than one non-space character, otherwise the
        /// sentence holding the cursor. It reports structure for each sentence from "analyze", then
        /// runs CheckRange on the same text and offers to apply every first replacement at once.
        /// </summary>
        void SentenceAnalyze()
        {
            dynamic app = _app;
            if (app == null || app.Documents.Count == 0) { System.Windows.Forms.MessageBox.Show("Hujjat ochilmagan.", "Imlo"); return; }
            dynamic sel = app.Selection;
            dynamic rng = ((string)sel.Text ?? "").Trim().Length > 1 ? sel.Range : sel.Sentences[1];
            string s = ((string)rng.Text ?? "").TrimEnd('\r', '\n', '\u0007');
            if (s.Trim().Length == 0) { System.Windows.Forms.MessageBox.Show("Gapni belgilang yoki kursorni gap ichiga qoʻying.", "Imlo"); return; }

            string res = Post("analyze", "{\"text\":\"" + J(s) + "\",\"python\":false}");
            if (res == null) { System.Windows.Forms.MessageBox.Show("Imlo dvigateliga ulanib boʻlmadi.", "Imlo"); return; }
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = json.Deserialize<Dictionary<string, object>>(res);
            // The expected reply shape is root.syntax.sentences, an array of sentence objects.
            var syntax = (root != null && root.ContainsKey("syntax")) ? root["syntax"] as Dictionary<string, object> : null;
            var gaps = (syntax != null && syntax.ContainsKey("sentences")) ? syntax["sentences"] as System.Collections.ArrayList : null;
            if (gaps == null || gaps.Count == 0) { System.Windows.Forms.MessageBox.Show("Tahlil topilmadi.", "Imlo"); return; }

            // --- report
            var sb = new StringBuilder();
            foreach (var g in gaps)
            {
                var gap = g as Dictionary<string, object>;
                if (gap == null) continue;
                sb.Append(Str(gap, "text")).Append("\n");
                sb.Append("Turi: ").Append(Str(gap, "type"));
                if (Str(gap, "complexType").Length > 0) sb.Append(" · ").Append(Str(gap, "complexType"));
                sb.Append("\n");
                var wordsIn = new List<Dictionary<string, object>>();
                if (gap["words"] is System.Collections.ArrayList)
                    foreach (var q in (System.Collections.ArrayList)gap["words"]) if (q is Dictionary<string, object>) wordsIn.Add((Dictionary<string, object>)q);
                // Lists words grouped by role in ROLES order; words whose role is not in ROLES are
                // left out of this part.
                foreach (var role in ROLES)
                {
                    var parts = new List<string>();
                    foreach (var w in wordsIn) if (Str(w, "role").Replace("ʻ","'") == role) parts.Add(Str(w, "text"));
                    if (parts.Count > 0) sb.Append("   ").Append(role.Replace("'","ʻ")).Append(": ").Append(string.Join(", ", parts.ToArray())).Append("\n");
                }
                var clauses = gap.ContainsKey("clauses") ? gap["clauses"] as System.Collections.ArrayList : null;
                // Clauses are listed only for sentences with more than one clause.
                if (clauses != null && clauses.Count > 1)
                    foreach (var x in clauses) { var clause = x as Dictionary<string, object>; if (clause != null) sb.Append("   ").Append(Str(clause, "index")).Append(". ").Append(Str(clause, "text")).Append(" — ").Append(Str(clause, "role")).Append("\n"); }
                var links = gap.ContainsKey("links") ? gap["links"] as System.Collections.ArrayList : null;
                if (links != null)
                    foreach (var x in links)
                    {
                        var link = x as Dictionary<string, object>; if (link == null) continue;
                        sb.Append("   ").Append(Str(link, "from")).Append("-qism → ").Append(Str(link, "to")).Append("-qism: ").Append(Str(link, "type"));
                        if (Str(link, "marker").Length > 0) sb.Append(" («").Append(Str(link, "marker")).Append("»)");
                        if (Str(link, "meaning").Length > 0) sb.Append(", ").Append(Str(link, "meaning"));
                        sb.Append("\n");
                    }
                var phrases = new List<string>();
                foreach (var w in wordsIn)
                {
                    string deprel = Str(w, "deprel"); int head;
                    // `head` indexes the filtered wordsIn list; values that do not parse or fall
                    // outside it are skipped.
                    if (!int.TryParse(Str(w, "head"), out head) || head < 0 || head >= wordsIn.Count) continue;
                    // Only these four relations are printed, as "word → head"; "ega" is shown with
                    // the combined label "ega–kesim".
                    if (deprel == "moslashuv" || deprel == "boshqaruv" || deprel == "bitishuv" || deprel == "ega")
                        phrases.Add(Str(w, "text") + " → " + Str(wordsIn[head], "text") + " (" + (deprel == "ega" ? "ega–kesim" : deprel) + ")");
                }
                if (phrases.Count > 0) sb.Append("Soʻz birikmalari:\n   ").Append(string.Join("\n   ", phrases.ToArray())).Append("\n");
                sb.Append("\n");
            }

            // --- errors
            var fixes = CheckRange(s, (int)rng.Start) ?? new List<Fix>();

            // A failed check becomes an empty list above, so it also ends the report here.
            if (fixes.Count == 0) { sb.Append("Xato topilmadi."); System.Windows.Forms.MessageBox.Show(sb.ToString(), "Imlo — gap tahlili"); return; }

            sb.Append("Xatolar:\n");
            // An empty first replacement is shown with the deletion label instead of a blank.
            foreach (var f in fixes) sb.Append("   «").Append(f.Text).Append("» — ").Append(Str(f.It, "message")).Append("  →  ").Append(Reps(f.It)[0].Length == 0 ? "(oʻchirish)" : Reps(f.It)[0]).Append("\n");
            sb.Append("\nTavsiya etilgan tuzatishlar kiritilsinmi?");
            // Any answer other than Yes leaves the document unchanged.
            if (System.Windows.Forms.MessageBox.Show(sb.ToString(), "Imlo — gap tahlili", System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes) return;

            // Same order and reason as in Correct: starting from the last fix keeps the earlier
            // offsets exact.
            _edits.Clear();
            fixes.Sort((a, b) => b.Start.CompareTo(a.Start));
            int applied = 0;
            foreach (var f in fixes) { if (Apply(f, Reps(f.It)[0])) applied++; }
            System.Windows.Forms.MessageBox.Show(applied + " ta tuzatish kiritildi.", "Imlo");
        }

        /// <summary>
        /// Returns "" for a missing key or null value, otherwise ToString, so booleans become
        /// "True" or "False" and integers become their digits.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? o.ToString() : ""; }
        /// <summary>
        /// Keeps only string elements of "replacements"; an empty list means the issue has no
        /// usable fix.
        /// </summary>
        static List<string> Reps(Dictionary<string, object> d)
        {
            var list = new List<string>(); object o;
            if (d.TryGetValue("replacements", out o) && o is System.Collections.ArrayList)
                foreach (var x in (System.Collections.ArrayList)o) if (x is string) list.Add((string)x);
            return list;
        }

        // ---------- Dialog ----------
        static string Ask(string word, string message, string hint, List<string> reps, out bool stop)
        {
            // Shows a modal dialog. Replace, a double-click or Enter returns the text box
            // contents; Skip returns null; Stop, Esc or closing the window returns null with stop
            // set.
            stop = false;
            var form = new System.Windows.Forms.Form { Text = "Imlo — tuzatish", Width = 470, Height = 360,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, TopMost = true };
            var lbl = new System.Windows.Forms.Label { Left = 12, Top = 10, Width = 430, Height = 24,
                Text = "«" + word + "»  —  " + message, Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold) };
            var lbl2 = new System.Windows.Forms.Label { Left = 12, Top = 36, Width = 430, Height = 44,
                Text = hint, ForeColor = System.Drawing.Color.DimGray };
            var list = new System.Windows.Forms.ListBox { Left = 12, Top = 84, Width = 430, Height = 120 };
            // An empty replacement, meaning delete, is shown with a label, but the real value
            // comes from `reps`.
            foreach (var r in reps) list.Items.Add(r.Length == 0 ? "(oʻchirish)" : r);
            var box = new System.Windows.Forms.TextBox { Left = 12, Top = 212, Width = 430 };
            var b1 = new System.Windows.Forms.Button { Text = "Almashtirish", Left = 12, Top = 250, Width = 130, DialogResult = System.Windows.Forms.DialogResult.OK };
            var b2 = new System.Windows.Forms.Button { Text = "Oʻtkazib yuborish", Left = 150, Top = 250, Width = 140, DialogResult = System.Windows.Forms.DialogResult.Ignore };
            var b3 = new System.Windows.Forms.Button { Text = "Toʻxtatish", Left = 298, Top = 250, Width = 144, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            // Copies `reps[index]` rather than the list label, so picking the deletion entry puts
            // an empty string in the box, and the user can still type a different replacement.
            list.SelectedIndexChanged += delegate { if (list.SelectedIndex >= 0) box.Text = reps[list.SelectedIndex]; };
            list.DoubleClick += delegate { form.DialogResult = System.Windows.Forms.DialogResult.OK; };
            // Preselecting the first suggestion fills the box, so pressing Enter accepts it.
            if (reps.Count > 0) list.SelectedIndex = 0;
            form.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, lbl2, list, box, b1, b2, b3 });
            form.AcceptButton = b1; form.CancelButton = b3;
            var res = form.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.Cancel) { stop = true; return null; }
            return res == System.Windows.Forms.DialogResult.OK ? box.Text : null;
        }

        // ---------- Yozuvni oʻgirish ----------
        static bool IsWordChar(char ch)
        {
            // Word characters are ASCII letters, the Cyrillic block U+0400–U+04FF, several
            // apostrophe forms and a fixed set of accented Latin letters; digits, hyphens and all
            // other characters split words.
            if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z') return true;
            if (ch >= '\u0400' && ch <= '\u04FF') return true;
            if ("ʼʻ'‘’".IndexOf(ch) >= 0) return true;
            if ("ŏğşçŎĞŞÇ".IndexOf(ch) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Collects each distinct word of two or more word characters in order of first appearance.
        /// It sends them one per line to "translit" in chunks and expects exactly one output line
        /// per input word. It then replaces each changed word across the document with a
        /// match-case, whole-word Find.
        /// </summary>
        void Convert(string target)
        {
            dynamic app = _app;
            if (app == null || app.Documents.Count == 0) { System.Windows.Forms.MessageBox.Show("Hujjat ochilmagan.", "Imlo"); return; }
            string text = (string)app.ActiveDocument.Content.Text;
            var words = new List<string>();
            var seen = new HashSet<string>();
            var cur = new StringBuilder();
            foreach (char ch in text)
            {
                if (IsWordChar(ch)) cur.Append(ch);
                else { if (cur.Length > 1 && seen.Add(cur.ToString())) words.Add(cur.ToString()); cur.Clear(); }
            }
            if (cur.Length > 1 && seen.Add(cur.ToString())) words.Add(cur.ToString());
            if (words.Count == 0) return;

            var outs = new List<string>();
            foreach (var ch in Chunks(string.Join("\n", words.ToArray())))
            {
                // A chunk can end with the joining newline; trimming it keeps that newline from
                // producing an extra empty output line. For example, "ab\ncd\n" is sent as
                // "ab\ncd" and yields two lines.
                string s = ch.TrimEnd('\n');
                string res = Post("translit", "{\"text\":\"" + J(s) + "\",\"from\":\"auto\",\"to\":\"" + target + "\",\"style\":\"official\"}");
                if (res == null) { System.Windows.Forms.MessageBox.Show("Oʻgirib boʻlmadi (server javobi yoʻq).", "Imlo"); return; }
                outs.AddRange(ExtractJson(res, "text").Replace("\r\n", "\n").Split('\n'));
            }
            // A count mismatch aborts before any word is replaced, because words and outputs are
            // paired by index.
            if (outs.Count != words.Count) { System.Windows.Forms.MessageBox.Show("Oʻgirishda nomuvofiqlik.", "Imlo"); return; }
            int converted = 0;
            for (int i = 0; i < words.Count; i++)
                if (outs[i] != words[i] && outs[i].Trim().Length > 0 && Replace(words[i], outs[i])) converted++;
            System.Windows.Forms.MessageBox.Show(converted + " ta soʻz oʻgirildi.", "Imlo");
        }

        static string ExtractJson(string s, string key)
        {
            // Captures the first string value for `key`, allowing escaped characters inside it,
            // and unescapes only \n, \t, \" and \\; it returns "" when the key is not found.
            var m = System.Text.RegularExpressions.Regex.Match(s, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\") : "";
        }

        // ---------- Maʼnodosh ----------
        void Synonyms()
        {
            dynamic app = _app;
            // Needs a selection with no spaces, which rules out phrases.
            string w = ((string)app.Selection.Text).Trim();
            if (w.Length == 0 || w.IndexOf(' ') >= 0) { System.Windows.Forms.MessageBox.Show("Bitta soʻzni belgilang.", "Imlo"); return; }
            string res = Post("thesaurus", "{\"text\":\"" + J(w) + "\",\"format\":\"tsv\"}");
            if (res == null) { System.Windows.Forms.MessageBox.Show("Lugʻatga ulanib boʻlmadi.", "Imlo"); return; }
            var syns = new List<string>(); var ants = new List<string>();
            // The reply is read as tab-separated lines whose first field is "syn" or "ant"; other
            // lines are ignored.
            foreach (var line in res.Split('\n'))
            {
                var f = line.Split('\t');
                if (f.Length < 2) continue;
                if (f[0] == "syn") syns.Add(f[1]);
                else if (f[0] == "ant") ants.Add(f[1]);
            }
            if (syns.Count == 0 && ants.Count == 0) { System.Windows.Forms.MessageBox.Show("«" + w + "» uchun maʼnodosh topilmadi.", "Imlo"); return; }
            string msg = "Maʼnodoshlar:\n" + string.Join(", ", syns.ToArray());
            if (ants.Count > 0) msg += "\n\nZid maʼnolilar:\n" + string.Join(", ", ants.ToArray());
            string pick = Prompt(msg + "\n\nAlmashtirish uchun soʻzni yozing (yoki boʻsh qoldiring):", "Imlo — maʼnodosh");
            // Replaces occurrences of the word inside the selection's own text, so any trailing
            // characters in the selection are kept.
            if (pick != null && pick.Trim().Length > 0) { dynamic sel = app.Selection; sel.Text = ((string)sel.Text).Replace(w, pick.Trim()); }
        }

        static string Prompt(string text, string title)
        {
            // A plain modal input box: OK or Enter returns the typed text, possibly empty; Cancel,
            // Esc or closing the window returns null.
            var form = new System.Windows.Forms.Form { Text = title, Width = 460, Height = 260,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false };
            var lbl = new System.Windows.Forms.Label { Left = 12, Top = 10, Width = 430, Height = 150, Text = text };
            var box = new System.Windows.Forms.TextBox { Left = 12, Top = 165, Width = 430 };
            var ok = new System.Windows.Forms.Button { Text = "OK", Left = 286, Top = 192, Width = 70, DialogResult = System.Windows.Forms.DialogResult.OK };
            var cancel = new System.Windows.Forms.Button { Text = "Bekor", Left = 366, Top = 192, Width = 70, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            form.Controls.Add(lbl); form.Controls.Add(box); form.Controls.Add(ok); form.Controls.Add(cancel);
            form.AcceptButton = ok; form.CancelButton = cancel;
            return form.ShowDialog() == System.Windows.Forms.DialogResult.OK ? box.Text : null;
        }
    }
}
