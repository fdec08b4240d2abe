/*
 * Tests the Word add-in end to end against a running engine. The Engine fixture starts the server
 * under mono for the AddinTests class and stops it afterwards. Open builds a host application with
 * one document and a chosen selection, then connects a fresh add-in. Each test calls a ribbon
 * handler through Run.Ui, answers the dialogs it raises, and checks the recorded dialog texts and
 * the resulting document text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using ImloWordAddin;
using Microsoft.Win32;
using WordHost;
using Xunit;
using Word = WordHost.Application;

public class Engine : IDisposable
{
    readonly Process server = Run.Mono("ImloServer.exe", "", wait: false);
    /// <summary>
    /// The constructor blocks on this read, which works only because wait: false redirects standard
    /// output, so no request is sent before the listener is up.
    /// </summary>
    public Engine() { server.StandardOutput.ReadLine(); }   // it says its address once it listens
    public void Dispose() { server.Kill(); server.WaitForExit(); }
}

public class AddinTests : IClassFixture<Engine>
{
    /// <summary>
    /// start and end are character offsets of the selection, and equal values give a bare caret.
    /// The document is added before the add-in connects.
    /// </summary>
    public static Document Open(string text, int start, int end, out Connect addin)
    {
        var app = new Word();
        var doc = new Document(text);
        doc.Selection = new Selection(doc, start, end);
        app.Documents.Add(doc);
        addin = Connected(app);
        return doc;
    }

    /// <summary>
    /// Calls OnConnection through the interface, as a host would, with startup mode, no add-in
    /// instance and an empty custom array; tests then call the ribbon handlers on the returned
    /// object directly.
    /// </summary>
    public static Connect Connected(Word app)
    {
        var addin = new Connect();
        Array custom = new object[0];
        ((IDTExtensibility2)addin).OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
        return addin;
    }

    [Fact]
    public void WordLoadsTheInstalledAddinAndItsRibbon()
    {
        const string key = @"Software\Microsoft\Office\Word\Addins\Imlo.WordAddin";
        // A ProgramFiles path that does not exist leaves setup without LibreOffice. Since no home
        // is given, it registers into this process's own registry.
        Run.Mono("ImloSetup.exe", "--quiet", programFiles: "/nonexistent");
        var app = new Word();
        app.Documents.Add(new Document("Salom dunyo"));
        object addin = WordHost.Program.Load(app);
        Assert.IsType<Connect>(addin);
        var actions = WordHost.Program.Ribbon(addin).Select(e => (string)e.Attribute("onAction")).ToList();
        Assert.Equal(new[] { "Rb_Tuzatish", "Rb_Sinonim", "Rb_Tahlil", "Rb_Gap", "Rb_Kirill", "Rb_Lotin", "Rb_Yangi" }, actions);
        Assert.All(actions, a => Assert.NotNull(typeof(Connect).GetMethod(a, new[] { typeof(object) })));
        Run.Ui(() => WordHost.Program.Call(addin, "Rb_Kirill", (object)null));
        Assert.Equal("Салом дунё", app.ActiveDocument.Text);

        Connect.UnregisterFunction(typeof(Connect));
        // Unregistering removes the add-in key, and registering rebuilds it with LoadBehavior 3.
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        Connect.RegisterFunction(typeof(Connect));
        Assert.Equal(3, Registry.CurrentUser.OpenSubKey(key).GetValue("LoadBehavior"));
        Run.Mono("ImloSetup.exe", "--uninstall --quiet", programFiles: "/nonexistent");
    }

    [Fact]
    public void CorrectFixesSureOnesAtOnceAndAsksTheRestOnce()
    {
        var doc = Open("Kitbo yaxshi, kitb keldi, kitb bordi.", 0, 0, out var addin);
        // «Kitbo» is expected to be fixed without asking. Both «kitb» share one dialog whose list
        // is set to «kitob», and that one answer covers both, giving the counts 1 and 2 in the
        // last message.
        var seen = Run.Ui(() => addin.Rb_Tuzatish(null), (f, text) =>
        {
            if (f.Text == "Imlo — tuzatish") { var list = f.Controls.OfType<ListBox>().Single(); list.SelectedIndex = list.Items.IndexOf("kitob"); }
            f.DialogResult = DialogResult.OK;
        });
        Assert.Equal("Kitob yaxshi, kitob keldi, kitob bordi.", doc.Text);
        Assert.Single(seen, s => s.StartsWith("Imlo — tuzatish: «kitb»"));
        Assert.Equal("Imlo: 1 ta xato avtomatik tuzatildi, 2 ta — siz tanlaganingizdek.", seen.Last());
    }

    [Fact]
    public void SynonymsReplaceTheSelectedWord()
    {
        var doc = Open("Bu katta uy.", 3, 8, out var addin);
        Action<Form, string> pick = (f, text) => { f.Controls.OfType<TextBox>().Single().Text = "ulkan"; f.DialogResult = DialogResult.OK; };
        var seen = Run.Ui(() => addin.Rb_Sinonim(null), pick);
        Assert.Contains("ulkan, yirik, buyuk\n\nZid maʼnolilar:\nkichik, mayda", seen.Single());
        Assert.Equal("Bu ulkan uy.", doc.Text);
        doc.Text = "Bu katta uy."; doc.Selection = new Selection(doc, 3, 9);   // a double-click takes the word with its trailing space
        Run.Ui(() => addin.Rb_Sinonim(null), pick);
        Assert.Equal("Bu ulkan uy.", doc.Text);
        // Offsets 0 to 8 span «Bu katta», two words, so the handler only reports a message.
        doc.Selection = new Selection(doc, 0, 8);
        Assert.Equal("Imlo: Bitta soʻzni belgilang.", Run.Ui(() => addin.Rb_Sinonim(null)).Single());
    }

    [Fact]
    public void AnalyzeShowsTheWordsRootAndSuffixes()
    {
        Open("Men maktabga bordim.", 6, 6, out var addin);
        string msg = Run.Ui(() => addin.Rb_Tahlil(null)).Single();
        Assert.Contains("«maktabga» — Ot", msg);
        Assert.Contains("Oʻzak: maktab\nQoʻshimchalar:\n   -ga   joʻnalish kelishigi", msg);
    }

    [Fact]
    public void SentenceAnalyzeReportsTheSentenceAndAppliesItsFixes()
    {
        // Offset 10 is the space after «Men», inside the second sentence, so only that sentence is
        // analysed and fixed while «Salom.» stays. The dialog asking whether to apply the fixes
        // gets Yes, and the others get OK.
        var doc = Open("Salom. Men kitbo oʻqidi.", 10, 10, out var addin);
        var seen = Run.Ui(() => addin.Rb_Gap(null), (f, text) => f.DialogResult = text.Contains("kiritilsinmi") ? DialogResult.Yes : DialogResult.OK);
        Assert.StartsWith("Imlo — gap tahlili: Men kitbo oʻqidi.\nTuri: darak gap", seen[0]);
        Assert.Contains("Ega: Men\n   Kesim: oʻqidi\n   Toʻldiruvchi: kitbo", seen[0]);
        Assert.Contains("«kitbo» — Lugʻatda yoʻq soʻz  →  kitob", seen[0]);
        Assert.Equal("Imlo: 1 ta tuzatish kiritildi.", seen[1]);
        Assert.Equal("Salom. Men kitob oʻqidi.", doc.Text);
    }

    [Fact]
    public void ConvertsTheDocumentBetweenAlphabets()
    {
        var doc = Open("Bu shahar oʻzbek.", 0, 0, out var addin);
        Assert.Equal("Imlo: 3 ta soʻz oʻgirildi.", Run.Ui(() => addin.Rb_Kirill(null)).Single());
        Assert.Equal("Бу шаҳар ўзбек.", doc.Text);
        Run.Ui(() => addin.Rb_Lotin(null));
        Assert.Equal("Bu shahar oʻzbek.", doc.Text);
        // Only «shahar» (sh to ş) and «oʻzbek» (oʻ to ŏ) differ in the new alphabet, while «Bu»
        // stays, giving 2.
        Assert.Equal("Imlo: 2 ta soʻz oʻgirildi.", Run.Ui(() => addin.Rb_Yangi(null)).Single());
        Assert.Equal("Bu şahar ŏzbek.", doc.Text);
    }
}

public class NoEngineTests
{
    [Fact]
    public void SaysWhenTheEngineOrTheDocumentIsMissing()
    {
        var doc = AddinTests.Open("Kitbo yaxshi.", 0, 0, out var addin);
        // Without the engine both handlers report failure and the text stays unchanged; an
        // application with no document gives its own message.
        Assert.StartsWith("Imlo: Imlo dvigateliga ulanib boʻlmadi", Run.Ui(() => addin.Rb_Tuzatish(null)).Single());
        Assert.StartsWith("Imlo: Oʻgirib boʻlmadi", Run.Ui(() => addin.Rb_Kirill(null)).Single());
        Assert.Equal("Kitbo yaxshi.", doc.Text);
        var none = AddinTests.Connected(new Word());
        Assert.Equal("Imlo: Hujjat ochilmagan.", Run.Ui(() => none.Rb_Gap(null)).Single());
    }
}
