// Stand-in for Microsoft Word, which can't run here: it loads the Imlo add-in from the registry as Word does,
// shows the document (the text file named on its command line) with one button per ribbon button, and offers
// the add-in just the Word members that it calls, working on that document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WordHost
{
    public class Application
    {
        public List<Document> Documents = new List<Document>();
        /// <summary>
        /// ActiveDocument gives null when no document is open in this stub, unlike Word, which
        /// raises an error.
        /// </summary>
        public Document ActiveDocument => Documents.FirstOrDefault();
        public Selection Selection => ActiveDocument?.Selection;
    }

    public class Document
    {
        public string Text;
        public Selection Selection;
        public Document(string text) { Text = text; Selection = new Selection(this, 0, 0); }
        public Range Content => new Range(this, 0, Text.Length);
        public Range Range(int start, int end) => new Range(this, start, end);
    }

    public class Range
    {
        protected readonly Document Doc;
        public int Start, End;
        public Range(Document doc, int start, int end) { Doc = doc; Start = start; End = end; }
        public string Text
        {
            get => Doc.Text.Substring(Start, End - Start);
            set { Doc.Text = Doc.Text.Remove(Start, End - Start).Insert(Start, value); End = Start + value.Length; }
        }
        public Find Find => new Find(this);
        public void Select() => Doc.Selection = new Selection(Doc, Start, End);
    }

    public class Selection : Range
    {
        public Selection(Document doc, int start, int end) : base(doc, start, end) { }
        public Range Range => new Range(Doc, Start, End);
        /// <summary>
        /// Words and Sentences count on from the selection's start past its end, unlike Word, whose
        /// collections hold only the units within the selection.
        /// </summary>
        public Items Words => new Items(i => Unit(@"[\p{L}'‘’ʻʼ]+ *", i));
        public Items Sentences => new Items(i => Unit(@"[^.!?\s][^.!?]*[.!?]*\s*", i));
        Range Unit(string pattern, int i)   // the i-th unit (1-based) from the one at the selection's start
        {
            var m = Regex.Matches(Doc.Text, pattern).Cast<Match>().Where(x => x.Index + x.Length > Start).ElementAt(i - 1);
            return new Range(Doc, m.Index, m.Index + m.Length);
        }
    }

    public class Items
    {
        readonly Func<int, Range> at;
        public Items(Func<int, Range> at) { this.at = at; }
        public Range this[int i] => at(i);
    }

    public class Find
    {
        readonly Range range;
        public Find(Range range) { this.range = range; }
        /// <summary>
        /// Replacement is this same Find object, unlike Word's separate Replacement object, and
        /// ClearFormatting does nothing here.
        /// </summary>
        public Find Replacement => this;
        public void ClearFormatting() { }
        /// <summary>
        /// Wildcard, sounds-like, word-form, direction, wrap and format arguments are ignored. Any
        /// replace value but 2 replaces the first match, even 0, with which Word only finds.
        /// </summary>
        public bool Execute(string findText, bool matchCase, bool matchWholeWord, bool matchWildcards, bool matchSoundsLike, bool matchAllWordForms,
            bool forward, int wrap, bool format, string replaceWith, int replace)
        {
            string p = Regex.Escape(findText);
            if (matchWholeWord) p = @"(?<![\p{L}'‘’ʻʼ])" + p + @"(?![\p{L}'‘’ʻʼ])";
            var re = new Regex(p, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            if (!re.IsMatch(range.Text)) return false;
            range.Text = re.Replace(range.Text, replaceWith.Replace("$", "$$"), replace == 2 ? -1 : 1);   // 2: wdReplaceAll
            return true;
        }
    }

    public static class Program
    {
        // As Word does: an add-in under Word\Addins with LoadBehavior 3, its ProgId's CLSID, and that CLSID's Class and CodeBase.
        public static object Load(Application app)
        {
            using (var addins = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins"))
                foreach (var progId in addins?.GetSubKeyNames() ?? new string[0])
                {
                    if (!(addins.OpenSubKey(progId).GetValue("LoadBehavior") is int load && load == 3)) continue;
                    var clsid = (string)Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID").GetValue("");
                    var server = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32");
                    var addin = Assembly.LoadFrom(((string)server.GetValue("CodeBase")).Substring("file:///".Length)).CreateInstance((string)server.GetValue("Class"));
                    Array custom = new object[0];
                    Call(addin, "OnConnection", app, 1, null, custom);   // ext_cm_Startup
                    Call(addin, "OnStartupComplete", custom);
                    return addin;
                }
            return null;
        }

        public static object Call(object addin, string method, params object[] args)   // late bound, as Word calls a COM add-in
        {
            var m = addin.GetType().GetMethod(method);
            var ps = m.GetParameters();
            for (int i = 0; i < args.Length; i++) if (ps[i].ParameterType.IsEnum) args[i] = Enum.ToObject(ps[i].ParameterType, args[i]);
            return m.Invoke(addin, args);
        }

        public static IEnumerable<XElement> Ribbon(object addin) =>   // the <button>s of the add-in's ribbon XML
            XDocument.Parse((string)Call(addin, "GetCustomUI", "Microsoft.Word.Document")).Descendants().Where(e => e.Name.LocalName == "button");

        [STAThread]
        static void Main(string[] args)
        {
            var app = new Application();
            if (args.Length > 0) app.Documents.Add(new Document(File.ReadAllText(args[0])));
            var addin = Load(app);
            if (addin == null) { MessageBox.Show("Imlo plagini topilmadi: avval ImloSetup.exe ni ishga tushiring.", "Word"); return; }
            var form = new Form { Text = "Word — " + (args.Length > 0 ? Path.GetFileName(args[0]) : "hujjatsiz"), Width = 900, Height = 600 };
            var box = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, HideSelection = false, Text = app.ActiveDocument?.Text ?? "", ReadOnly = app.ActiveDocument == null };
            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (var b in Ribbon(addin))
            {
                string action = (string)b.Attribute("onAction");
                var button = new Button { Text = (string)b.Attribute("label"), AutoSize = true };
                button.Click += delegate
                {
                    var doc = app.ActiveDocument;
                    if (doc != null) { doc.Text = box.Text; doc.Selection = new Selection(doc, box.SelectionStart, box.SelectionStart + box.SelectionLength); }
                    // Word passes the button's IRibbonControl to an onAction callback; this stub
                    // passes null.
                    Call(addin, action, (object)null);
                    if (doc != null) { box.Text = doc.Text; box.Select(doc.Selection.Start, doc.Selection.End - doc.Selection.Start); }
                };
                ribbon.Controls.Add(button);
            }
            form.Controls.Add(box);
            form.Controls.Add(ribbon);
            form.FormClosed += delegate { Array custom = new object[0]; Call(addin, "OnBeginShutdown", custom); Call(addin, "OnDisconnection", 0, custom); };
            System.Windows.Forms.Application.Run(form);
        }
    }
}
