/*
 * Shared test helpers. Mono starts a built program through mono, with ProgramFiles aimed at the
 * stubs folder unless told otherwise. Unopkg reads the package list from the LibreOffice under
 * that folder. Ui runs a ribbon handler on its own STA thread while recording and answering each
 * dialog it opens. The assembly attribute runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Run
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Five levels up from the output folder; Mono passes it as ProgramFiles by default.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs"));

    // A program of this project started with mono, as a user starts it; null home keeps this process's HOME.
    public static Process Mono(string exe, string args, string home = null, string programFiles = null, bool wait = true)
    {
        // Output is redirected only when not waiting, so the caller can read it from the returned
        // process.
        var ps = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = !wait };
        if (home != null) ps.EnvironmentVariables["HOME"] = home;
        ps.EnvironmentVariables["ProgramFiles"] = programFiles ?? Stubs;
        var p = Process.Start(ps);
        if (wait) p.WaitForExit();
        return p;
    }

    public static string Unopkg(string args)
    {
        var p = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "LibreOffice/program/unopkg.com"), args) { UseShellExecute = false, RedirectStandardOutput = true });
        string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return s;
    }

    // Runs a ribbon job on an STA thread; each dialog it opens is recorded (its text) and answered.
    public static List<string> Ui(Action job, Action<Form, string> answer = null)
    {
        var seen = new List<string>(); var done = new HashSet<Form>(); Exception error = null;
        var t = new Thread(() =>
        {
            // A WinForms timer ticks through this thread's message loop, so ticks arrive while a
            // modal dialog opened by the job is pumping messages; done keeps each form from being
            // answered twice.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && done.Add(f)).ToList())
                {
                    // Message boxes keep their text in this private field; other forms are read by
                    // joining their labels.
                    var box = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    string text = box != null ? (string)box.GetValue(f) : string.Join("\n", f.Controls.OfType<Label>().Select(l => l.Text));
                    seen.Add(f.Text + ": " + text);
                    if (answer != null) answer(f, text); else f.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            try { job(); } catch (Exception e) { error = e; }
            timer.Stop();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start(); t.Join();
        // An exception from the job is rethrown on the calling thread, so the test fails with it.
        if (error != null) throw error;
        return seen;
    }
}
