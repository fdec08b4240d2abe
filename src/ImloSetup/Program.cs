/*
 * Installs or removes, for the current user only, a Word COM add-in and a LibreOffice extension
 * that are both embedded in this executable. Main picks DoInstall or DoUninstall from the command
 * line, and any exception that escapes ends up in Say. Install extracts the two resources into
 * Dir, writes the add-in's COM and Office registry keys under HKCU, and hands the .oxt file to
 * unopkg. It then copies itself into Dir and registers that copy as the Windows uninstaller. The
 * quiet flag is set once in Main before any other call, and Say checks it to choose between
 * showing a dialog and appending a line to setup.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// Yagona oʻrnatuvchi (.exe): IKKALASI — Word Ribbon add-in va LibreOffice kengaytmasini.
internal static class ImloSetup {
    const string Guid = "{7A3E2F10-6C4B-4D9E-9A21-1B2C3D4E5F60}";
    const string ProgId = "Imlo.WordAddin";
    const string Cls = "ImloWordAddin.Connect";
    const string Asm = "ImloWordAddin, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
    const string LoId = "uz.norvivo.imlo";
    /// <summary>
    /// Set only in Main, before DoInstall or DoUninstall runs, so every Say call sees the final
    /// value.
    /// </summary>
    static bool quiet;

    /// <summary>
    /// Per-user folder under LocalApplicationData. Install, uninstall and the quiet log all build
    /// their paths from it.
    /// </summary>
    static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Imlo"); } }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        // Flags must match exactly and may appear in any position; other arguments are ignored.
        // For example, "--quiet --uninstall" removes everything without showing a dialog.
        bool uninst = Array.IndexOf(args, "--uninstall") >= 0;
        quiet = Array.IndexOf(args, "--quiet") >= 0;
        try {
            if (uninst) DoUninstall(); else DoInstall();
        } catch (Exception e) {
            // Catches any exception that deeper code does not handle; with --quiet the message
            // goes to setup.log instead of a dialog.
            Say("Xatolik: " + e.Message, MessageBoxIcon.Error);
        }
    }

    static void Say(string text, MessageBoxIcon icon) {
        if (!quiet) MessageBox.Show(text, "Imlo", MessageBoxButtons.OK, icon);
        else { // sokin rejimda testlar uchun qayt-ishini faylga yozamiz
            try {
                Directory.CreateDirectory(Dir);
                // Writes one line per message, prefixed with a sortable "s" timestamp. Logging
                // errors are swallowed so that reporting can never throw itself.
                File.AppendAllText(Path.Combine(Dir, "setup.log"), DateTime.Now.ToString("s") + " " + text + "\r\n");
            } catch {}
        }
    }

    // ---------- O'RNATISH ----------
    static void DoInstall() {
        Directory.CreateDirectory(Dir);
        string dll = Path.Combine(Dir, "ImloWordAddin.dll");
        string oxt = Path.Combine(Dir, "Imlo-LibreOffice.oxt");
        // An IOException while overwriting the DLL is read as Word holding the file, and the
        // method returns before anything is registered. Other exceptions reach Main.
        try { Extract("ImloWordAddin.dll", dll); }
        catch (IOException) { Say("Microsoft Word ochiq. Wordni yopib, oʻrnatuvchini qayta ishga tushiring.", MessageBoxIcon.Warning); return; }
        Extract("Imlo-LibreOffice.oxt", oxt);
        string self = Path.Combine(Dir, "ImloSetup.exe");
        // The uninstall entry points at this copy in Dir. Copy failures are ignored.
        try { File.Copy(Application.ExecutablePath, self, true); } catch {}

        // 1) Microsoft Word add-in (Ribbon) — foydalanuvchiga «Kengaytmalar»siz
        RegisterWord(dll);
        // 2) LibreOffice kengaytmasi
        string lo = InstallLibreOffice(oxt);

        // Written even when LibreOffice was not found; in that case lo only changes the message
        // text.
        RegisterUninstall(self);
        Say("Imlo oʻrnatildi!\n\n• Microsoft Word: Wordni qayta oching — tasmada «Imlo» yorligʻi paydo boʻladi\n  (Imlo tuzatish, Maʼnodosh, Soʻz tahlili, Gap tahlili, Кириллга / Lotinga / Yangi alifbo).\n\n• LibreOffice: " + lo + "\n  Menyuda «Imlo» paydo boʻladi; matn tagiga avtomatik chiziladi.\n\nOlib tashlash: Windows Sozlamalari → Ilovalar → Imlo.",
            MessageBoxIcon.Information);
    }

    static void DoUninstall() {
        // Each deletion has its own try and passes false for throwOnMissingSubKey, so a missing
        // key or an error does not stop the later steps.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + Guid, false); } catch {}
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false); } catch {}
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\Word\Addins\" + ProgId, false); } catch {}
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Imlo", false); } catch {}
        string exe = FindUnopkg();
        if (exe != null) Run(exe, "remove " + LoId);
        // Only the two extracted files are deleted; ImloSetup.exe and setup.log stay in Dir.
        foreach (var f in new[] { "ImloWordAddin.dll", "Imlo-LibreOffice.oxt" }) {
            try { File.Delete(Path.Combine(Dir, f)); } catch {}
        }
        Say("Imlo olib tashlandi. Word va LibreOfficeni qayta oching.", MessageBoxIcon.Information);
    }

    // ---------- INTERNAL ----------
    static void Extract(string res, string path) {
        var asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream(res)) {
            // GetManifestResourceStream returns null for an unknown resource name; this turns that
            // into an exception that reaches Main.
            if (s == null) throw new Exception("ichki fayl topilmadi: " + res);
            // File.Create truncates any existing file, so a reinstall overwrites the previous
            // copy.
            using (FileStream f = File.Create(path)) s.CopyTo(f);
        }
    }

    static void RegisterWord(string dll) {
        string cb = "file:///" + dll.Replace('\\', '/');
        string mscoree = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mscoree.dll");
        // The server is mscoree.dll, the .NET runtime shim, which loads Class from Assembly at
        // CodeBase.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + Guid + @"\InprocServer32")) {
            k.SetValue("", mscoree);
            k.SetValue("ThreadingModel", "Both");
            SetAsm(k, cb);
        }
        // The subkey name matches the Version in Asm.
        using (var v = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + Guid + @"\InprocServer32\0.0.0.0")) SetAsm(v, cb);
        using (var pk = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + Guid + @"\ProgId")) pk.SetValue("", ProgId);
        // These two keys map ProgId to Cls and back to Guid, so Word can resolve the add-in's
        // ProgId to its CLSID.
        using (var p1 = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId)) p1.SetValue("", Cls);
        using (var p2 = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId + @"\CLSID")) p2.SetValue("", Guid);
        using (var a = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Word\Addins\" + ProgId)) {
            a.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            a.SetValue("FriendlyName", "Imlo — oʻzbek imlo");
            a.SetValue("Description", "Imlo: oʻzbekcha imlo, grammatika, yozuv va maʼnodoshlar");
        }
        ReEnableInWord(); // agar oldin oʻrnatilib Word avvalgi muvaffaqiyatsizlikni «yoddan tuzgan» boʻlsa
    }

    // Word avvalgi marta Add-inni topa olmasa, uni o'zining Office\Resiliency\DisabledItems
    // ro'yxatiga yozib yuboradi — keyingi ishga tushirishda jimgina o'tkazib yuboradi.
    // O'rnatganimizdan keyin (Word yopiq paytida) shu «o'lik» yozuvni tozalaymiz — keyin Word
    // odatdagidek Addinni ochib, agar tag topilsa ulaydi.
    static void ReEnableInWord() {
        // Tries every subkey under Office; names that have no Word DisabledItems key are skipped.
        using (var off = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office")) {
            if (off == null) return;
            foreach (var ver in off.GetSubKeyNames()) {
                using (var dis = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + ver + @"\Word\Resiliency\DisabledItems", true)) {
                    if (dis == null) continue;
                    foreach (var name in dis.GetValueNames()) {
                        byte[] d = dis.GetValue(name) as byte[];
                        // Only binary values are checked. Each is decoded as UTF-16 and searched
                        // case-insensitively for the ProgId, and a match is deleted.
                        if (d != null && System.Text.Encoding.Unicode.GetString(d).ToLowerInvariant().Contains("imlo.wordaddin")) dis.DeleteValue(name, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The same four values go into both InprocServer32 and its version subkey.
    /// </summary>
    static void SetAsm(RegistryKey k, string cb) {
        k.SetValue("Class", Cls);
        k.SetValue("Assembly", Asm);
        k.SetValue("RuntimeVersion", "v4.0.30319");
        k.SetValue("CodeBase", cb);
    }

    // ---------- LibreOffice ----------
    static string FindUnopkg() {
        // Checks 64-bit Program Files first, then the x86 folder; the first unopkg.com found wins,
        // and null means neither folder has one.
        foreach (string b in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)") }) {
            if (string.IsNullOrEmpty(b)) continue;
            string p = Path.Combine(b, "LibreOffice", "program", "unopkg.com");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    static string InstallLibreOffice(string oxt) {
        string exe = FindUnopkg();
        if (exe == null) return "LibreOffice topilmadi (oʻrnatilgan boʻlsa, keyinroq qayta ishga tushiring).";
        // -f replaces an extension that is already added, so a reinstall updates it; the path is
        // quoted in case it contains spaces. Any non-zero code, including Run's -1, selects the
        // "may be open" message.
        int code = Run(exe, "add -f --suppress-license \"" + oxt + "\"");
        return code == 0 ? "Imlo kengaytmasi oʻrnatildi — LibreOfficeni qayta oching, matn tilini «Uzbek» qiling." : "LibreOffice ochiq boʻlishi mumkin — uni yopib, oʻrnatuvchini qayta ishga tushiring.";
    }

    static int Run(string exe, string args) {
        try {
            var ps = new ProcessStartInfo(exe, args);
            ps.UseShellExecute = false;
            ps.CreateNoWindow = true;
            var p = Process.Start(ps);
            // Waits at most 120000 ms (two minutes). Any exception yields -1; only
            // InstallLibreOffice looks at the result.
            p.WaitForExit(120000);
            return p.ExitCode;
        } catch { return -1; }
    }

    static void RegisterUninstall(string self) {
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Imlo")) {
            k.SetValue("DisplayName", "Imlo — oʻzbek imlo (Word va LibreOffice)");
            k.SetValue("Publisher", "norvivo.uz");
            k.SetValue("DisplayVersion", "1.0");
            // The path is quoted for spaces, and --uninstall makes the copy run DoUninstall when
            // removal is started from Windows Apps.
            k.SetValue("UninstallString", "\"" + self + "\" --uninstall");
            // NoModify and NoRepair set to 1 hide those options, leaving only removal.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("DisplayIcon", self);
        }
    }
}
