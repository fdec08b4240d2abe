// Stand-in for the Imlo engine, the maker's own server that is not part of this project: serves
// http://127.0.0.1:80/imlo/api.php?action=translit|check|thesaurus|analyze for the Word add-in until it is stopped.
// Spelling is checked against Debian's hunspell-uz word list; synonyms come from thesaurus.tsv beside it;
// word and sentence analysis is a plain stand-in: a short table of common suffixes and simple word-order rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class ImloServer
{
    static readonly HashSet<string> Dic = new HashSet<string>(File.ReadLines("/usr/share/hunspell/uz_UZ.dic").Skip(1).Select(w => w.Trim().ToLowerInvariant()));
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static void Main()
    {
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:80/imlo/");
        http.Start();
        Console.WriteLine("Imlo dvigateli: http://127.0.0.1/imlo/api.php");
        while (true)
        {
            var c = http.GetContext();
            string action = c.Request.QueryString["action"], body;
            try
            {
                var req = Json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd());
                string text = req["text"] as string ?? "";
                switch (action)
                {
                    case "translit": body = Json.Serialize(new { text = string.Join("\n", text.Split('\n').Select(l => To(Latin(l), (string)req["to"]))) }); break;
                    case "check": body = Json.Serialize(new { issues = Check(text) }); break;
                    case "thesaurus": body = Thesaurus(text); break;
                    case "analyze": body = Json.Serialize(Analyze(text)); break;
                    default: c.Response.StatusCode = 400; body = Json.Serialize(new { error = "Nomaʼlum amal: " + action }); break;
                }
            }
            catch (Exception e) { c.Response.StatusCode = 500; body = Json.Serialize(new { error = e.Message }); }
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.ContentType = (action == "thesaurus" ? "text/plain" : "application/json") + "; charset=utf-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    // ---------- translit ----------
    // Latin letters and their Cyrillic; the first pair that matches wins (е and э, ц, ь have rules in Conv).
    static readonly string[] LC = "sh ш ch ч oʻ ў gʻ ғ yo ё yu ю ya я ye е ʼ ъ a а b б d д e е f ф g г h ҳ i и j ж k к l л m м n н o о p п q қ r р s с t т u у v в x х y й z з e э ts ц".Split(' ');
    static readonly string[] LN = "sh ş ch ç gʻ ğ oʻ ŏ".Split(' ');   // the official Latin and the new alphabet

    static string Conv(string s, string[] t, int from)
    {
        var sb = new StringBuilder();
        string low = s.ToLowerInvariant();
        for (int i = 0; i < s.Length;)
        {
            int k = 0;
            while (k < t.Length && string.CompareOrdinal(low, i, t[k + from], 0, t[k + from].Length) != 0) k += 2;
            if (k == t.Length) { if (low[i] != 'ь') sb.Append(s[i]); i++; continue; }
            string m = t[k + 1 - from];
            bool start = i == 0 || !char.IsLetter(s[i - 1]);
            if (m == "ye" && !start && "аеёиоуэюяўъь".IndexOf(low[i - 1]) < 0) m = "e";
            if (t[k] == "e" && from == 0 && start) m = "э";
            if (char.IsUpper(s[i])) m = i + 1 < s.Length && char.IsUpper(s[i + 1]) ? m.ToUpperInvariant() : char.ToUpperInvariant(m[0]) + m.Substring(1);
            sb.Append(m);
            i += t[k + from].Length;
        }
        return sb.ToString();
    }

    static string Script(string s) => s.Any(ch => ch >= '\u0400' && ch <= '\u04FF') ? "cyrillic" : s.IndexOfAny("şçğŏŞÇĞŎ".ToCharArray()) >= 0 ? "new" : "latin";

    static string Latin(string s)
    {
        if (Script(s) == "cyrillic") return Conv(s, LC, 1);
        var sb = new StringBuilder(s);
        for (int i = 1; i < s.Length; i++) if ("'‘’ʻ`".IndexOf(s[i]) >= 0) sb[i] = "oOgG".IndexOf(s[i - 1]) >= 0 ? 'ʻ' : 'ʼ';
        return Conv(sb.ToString(), LN, 1);
    }

    static string Low(string s) => Latin(s).ToLowerInvariant();

    static string To(string latin, string script) => script == "cyrillic" ? Conv(latin, LC, 0) : script == "new" ? Conv(latin, LN, 0) : latin;

    // ---------- check ----------
    static IEnumerable<Match> Tokens(string t) => Regex.Matches(t, @"\p{L}(?:\p{L}|['‘’](?=\p{L})|(?<=[oOgG])['‘’])*").Cast<Match>();
    static string Cyr(string w) => (Script(w) == "cyrillic" ? w : Conv(Latin(w), LC, 0)).ToLowerInvariant();
    static bool Known(string w) => Dic.Contains(Cyr(w));
    const string Abc = "абвгдеёжзийклмнопрстуфхцчшъьэюяўқғҳ";

    static IEnumerable<string> Edits(string w)   // one edit away, those that keep the length first
    {
        for (int i = 0; i + 1 < w.Length; i++) yield return w.Substring(0, i) + w[i + 1] + w[i] + w.Substring(i + 2);
        for (int i = 0; i < w.Length; i++) foreach (char c in Abc) yield return w.Substring(0, i) + c + w.Substring(i + 1);
        for (int i = 0; i < w.Length; i++) yield return w.Remove(i, 1);
        for (int i = 0; i <= w.Length; i++) foreach (char c in Abc) yield return w.Insert(i, c.ToString());
    }

    static List<object> Check(string text)
    {
        var issues = new List<object>();
        foreach (var w in Tokens(text))
        {
            string sc = Script(w.Value);
            if (w.Length < 2 || Known(w.Value)) continue;
            var reps = Edits(Cyr(w.Value)).Where(Dic.Contains).Distinct().Take(8).Select(r => To(Conv(r, LC, 1), sc))
                .Select(r => char.IsUpper(w.Value[0]) ? char.ToUpperInvariant(r[0]) + r.Substring(1) : r).ToList();
            issues.Add(new { start = w.Index, text = w.Value, replacements = reps, sure = reps.Count == 1, cat = "spelling", message = "Lugʻatda yoʻq soʻz",
                hint = reps.Count > 0 ? "Toʻgʻri yozilishi: " + string.Join(", ", reps) : "Oʻxshash soʻz topilmadi." });
        }
        return issues;
    }

    // ---------- thesaurus ----------
    static string Thesaurus(string w)
    {
        string key = Low(w.Trim());
        var f = File.ReadLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thesaurus.tsv")).Select(l => l.Split('\t')).FirstOrDefault(x => x[0] == key);
        if (f == null) return "";
        return string.Concat(f.Skip(1).SelectMany((list, k) => list.Split(',').Where(x => x.Length > 0).Select(x => (k == 0 ? "syn\t" : "ant\t") + To(x, Script(w)) + "\n")));
    }

    // ---------- analyze ----------
    static string[][] Table(string s) => s.Split('|').Select(e => e.Split(':')).ToArray();
    // suffix : name : part of speech [: the sentence part that its case makes]
    static readonly string[][] Forms = Table("lar:koʻplik:Ot|ning:qaratqich kelishigi:Ot:Aniqlovchi|ni:tushum kelishigi:Ot:Toʻldiruvchi|ga:joʻnalish kelishigi:Ot:Toʻldiruvchi|ka:joʻnalish kelishigi:Ot:Toʻldiruvchi|qa:joʻnalish kelishigi:Ot:Toʻldiruvchi|da:oʻrin-payt kelishigi:Ot:Hol|ta:oʻrin-payt kelishigi:Ot:Hol|dan:chiqish kelishigi:Ot:Hol|tan:chiqish kelishigi:Ot:Hol"
        + "|im:egalik, I shaxs:Ot|ing:egalik, II shaxs:Ot|i:egalik, III shaxs:Ot|si:egalik, III shaxs:Ot|imiz:egalik, I shaxs koʻplik:Ot|ingiz:egalik, II shaxs koʻplik:Ot"
        + "|di:oʻtgan zamon:Feʼl|gan:sifatdosh:Feʼl|yapti:hozirgi zamon:Feʼl|moq:harakat nomi:Feʼl|ma:inkor:Feʼl|m:I shaxs:Feʼl");
    static readonly string[][] Makers = Table("chi:kasb egasi:Ot|lik:mavhum ot:Ot|li:sifat yasovchi:Sifat|siz:inkor sifat:Sifat|dosh:sheriklik:Ot|la:feʼl yasovchi:Feʼl");
    static readonly string[][] Prefixes = Table("be:inkor old qoʻshimchasi|no:inkor old qoʻshimchasi");
    static readonly Dictionary<string, string> Conj = Table("va:biriktiruv|hamda:biriktiruv|lekin:zidlov|ammo:zidlov|biroq:zidlov|yoki:ayiruv|chunki:sabab|agar:shart").ToDictionary(e => e[0], e => e[1]);
    static readonly string[] Pronouns = "men sen u biz siz ular bu shu".Split(' ');

    static List<string[]> Parse(string w)   // the root, then its suffixes; null when no known root is left
    {
        foreach (var s in Forms.Concat(Makers).Where(s => w.EndsWith(s[0]) && w.Length - s[0].Length >= 2).OrderByDescending(s => s[0].Length))
        {
            var p = Parse(w.Substring(0, w.Length - s[0].Length));
            if (p != null) { p.Add(s); return p; }
        }
        return Known(w) ? new List<string[]> { new[] { w } } : null;
    }

    static Dictionary<string, object> Word(string w)
    {
        string sc = Script(w), lat = Low(w);
        var p = Parse(lat);
        bool known = p != null;
        p = p ?? new List<string[]> { new[] { lat } };
        string root = p[0][0];
        var made = p.Skip(1).Where(Makers.Contains).ToList();
        var pre = Prefixes.FirstOrDefault(x => root.StartsWith(x[0]) && root.Length > 4 && Known(root.Substring(2)));
        var it = new Dictionary<string, object> { ["text"] = w, ["root"] = To(pre == null ? root : root.Substring(2), sc), ["known"] = known,
            ["posName"] = p.Count > 1 ? p.Last()[2] : Pronouns.Contains(lat) ? "Olmosh" : Conj.ContainsKey(lat) ? "Bogʻlovchi" : "Ot",
            ["morphemes"] = p.Skip(1).Select(s => new { s = To(s[0], sc), name = s[1] }).ToList() };
        if (made.Count > 0 || pre != null)
            it["derivation"] = new Dictionary<string, object> { ["base"] = it["root"], ["prefix"] = pre == null ? null : new { s = To(pre[0], sc), name = pre[1] },
                ["parts"] = made.Select(s => new { s = To(s[0], sc), name = s[1] }).ToList() };
        return it;
    }

    static object Analyze(string text)
    {
        var sentences = new List<object>();
        foreach (Match m in Regex.Matches(text, @"[^.!?]+[.!?]*"))
        {
            string s = m.Value.Trim(), end = s.Substring(s.TrimEnd('.', '!', '?').Length);
            var clauses = s.TrimEnd('.', '!', '?').Split(',').Select(c => c.Trim()).Where(c => Tokens(c).Any()).ToList();
            if (clauses.Count == 0) continue;
            var words = new List<object>(); var cls = new List<object>(); var links = new List<object>();
            for (int ci = 0; ci < clauses.Count; ci++)
            {
                var toks = Tokens(clauses[ci]).Select(t => t.Value).ToList();
                var cases = toks.Select(t => (Parse(Low(t)) ?? new List<string[]>()).LastOrDefault(x => x.Length > 3)).ToList();
                string first = Low(toks[0]), marker = Conj.ContainsKey(first) ? toks[0] : "", meaning = marker.Length > 0 ? Conj[first] : "";
                if (ci > 0) links.Add(new { from = ci, to = ci + 1, type = marker.Length > 0 ? "bogʻlovchili" : "bogʻlovchisiz", marker, meaning });
                cls.Add(new { index = ci + 1, text = clauses[ci], role = meaning == "sabab" || meaning == "shart" ? "ergash gap" : "bosh gap" });
                int kesim = words.Count + toks.Count - 1;
                bool ega = false;
                for (int i = 0; i < toks.Count; i++)
                {
                    string lat = Low(toks[i]);
                    string role = "", deprel = ""; int head = kesim;
                    if (words.Count == kesim) { role = "Kesim"; deprel = "kesim"; head = -1; }
                    else if (Conj.ContainsKey(lat)) head = -1;
                    else if (cases[i] != null) { role = cases[i][3]; deprel = role == "Aniqlovchi" ? "moslashuv" : "boshqaruv"; if (role == "Aniqlovchi") head = words.Count + 1; }
                    else if (!Pronouns.Contains(lat) && i + 1 < toks.Count - 1 && cases[i + 1] == null) { role = "Aniqlovchi"; deprel = "bitishuv"; head = words.Count + 1; }
                    else if (!ega) { role = "Ega"; deprel = "ega"; ega = true; }
                    else { role = "Toʻldiruvchi"; deprel = "boshqaruv"; }
                    words.Add(new { text = toks[i], role, deprel, head });
                }
            }
            sentences.Add(new { text = s, type = end.StartsWith("?") ? "soʻroq gap" : end.StartsWith("!") ? "undov gap" : "darak gap",
                complexType = clauses.Count > 1 ? "qoʻshma gap" : "sodda gap", words, clauses = cls, links });
        }
        return new { words = Tokens(text).Select(t => Word(t.Value)).ToList(), syntax = new { sentences } };
    }
}
