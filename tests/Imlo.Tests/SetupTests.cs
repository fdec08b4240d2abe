/*
 * Runs the installer under mono with a fresh temporary HOME and reads the resulting registry
 * straight from the files mono keeps under that home. One test installs and checks the files, COM
 * and add-in keys, the uninstall entry, the disabled-items cleanup, the LibreOffice extension and
 * the log, then uninstalls and checks that they are removed. The other test installs with no
 * LibreOffice present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

public class SetupTests
{
    const string Clsid = @"Software\Classes\CLSID\{7A3E2F10-6C4B-4D9E-9A21-1B2C3D4E5F60}", Addin = @"Software\Microsoft\Office\Word\Addins\Imlo.WordAddin",
        Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Imlo", Disabled = @"Software\Microsoft\Office\16.0\Word\Resiliency\DisabledItems";

    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Each key is stored as values.xml under a lowercased path, so Software\Classes\Imlo.WordAddin
    /// becomes .mono/registry/CurrentUser/software/classes/imlo.wordaddin/values.xml.
    /// </summary>
    static string KeyFile(string home, string key) => Path.Combine(home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

    /// <summary>
    /// A missing file gives an empty dictionary, so Assert.Empty also passes for a deleted key; a
    /// key's default value sits under the empty name.
    /// </summary>
    static Dictionary<string, string> Values(string home, string key) => File.Exists(KeyFile(home, key))
        ? XDocument.Load(KeyFile(home, key)).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value) : new Dictionary<string, string>();

    static string Log(string home) => File.ReadAllText(Path.Combine(home, ".local/share/Imlo/setup.log"));

    [Fact]
    public void InstallsAndUninstallsBothParts()
    {
        string home = Temp(), dir = Path.Combine(home, ".local/share/Imlo");
        // Seeds Word's disabled list with two UTF-16 byte-array entries, one naming this add-in's
        // file and one naming another add-in; after install, only «b» is expected to remain.
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile(home, Disabled)));
        Func<string, string> item = s => Convert.ToBase64String(Encoding.Unicode.GetBytes(s));
        File.WriteAllText(KeyFile(home, Disabled), "<values><value name=\"a\" type=\"bytearray\">" + item(@"C:\Imlo\Imlo.WordAddin") + "</value><value name=\"b\" type=\"bytearray\">" + item("Boshqa.Addin") + "</value></values>");

        // With no ProgramFiles given, the stubs folder is used, so LibreOffice is found there.
        Run.Mono("ImloSetup.exe", "--quiet", home);
        foreach (var f in new[] { "ImloWordAddin.dll", "Imlo-LibreOffice.oxt", "ImloSetup.exe" }) Assert.True(File.Exists(Path.Combine(dir, f)), f);
        // The server key and its version subkey must carry the same class, assembly, runtime and
        // code base.
        foreach (var key in new[] { Clsid + @"\InprocServer32", Clsid + @"\InprocServer32\0.0.0.0" })
        {
            var v = Values(home, key);
            Assert.Equal("ImloWordAddin.Connect", v["Class"]);
            Assert.Equal("ImloWordAddin, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", v["Assembly"]);
            Assert.Equal("v4.0.30319", v["RuntimeVersion"]);
            Assert.Equal("file:///" + Path.Combine(dir, "ImloWordAddin.dll"), v["CodeBase"]);
        }
        Assert.Equal("Imlo.WordAddin", Values(home, Clsid + @"\ProgId")[""]);
        Assert.Equal("ImloWordAddin.Connect", Values(home, @"Software\Classes\Imlo.WordAddin")[""]);
        Assert.Equal("{7A3E2F10-6C4B-4D9E-9A21-1B2C3D4E5F60}", Values(home, @"Software\Classes\Imlo.WordAddin\CLSID")[""]);
        Assert.Equal("3", Values(home, Addin)["LoadBehavior"]);
        Assert.Equal("\"" + Path.Combine(dir, "ImloSetup.exe") + "\" --uninstall", Values(home, Uninstall)["UninstallString"]);
        Assert.Equal(new[] { "b" }, Values(home, Disabled).Keys);
        Assert.Contains("uz.norvivo.imlo", Run.Unopkg("list"));
        Assert.Contains("Imlo oʻrnatildi!", Log(home));
        Assert.Contains("Imlo kengaytmasi oʻrnatildi", Log(home));

        Run.Mono("ImloSetup.exe", "--uninstall --quiet", home);
        foreach (var key in new[] { Clsid + @"\InprocServer32", Clsid + @"\ProgId", @"Software\Classes\Imlo.WordAddin", Addin, Uninstall }) Assert.Empty(Values(home, key));
        Assert.False(File.Exists(Path.Combine(dir, "ImloWordAddin.dll")));
        Assert.False(File.Exists(Path.Combine(dir, "Imlo-LibreOffice.oxt")));
        Assert.DoesNotContain("uz.norvivo.imlo", Run.Unopkg("list"));
        Assert.Contains("Imlo olib tashlandi.", Log(home));
    }

    [Fact]
    public void SaysWhenLibreOfficeIsMissing()
    {
        string home = Temp();
        // A fresh empty folder as ProgramFiles holds no LibreOffice, yet the Word part must still
        // be registered.
        Run.Mono("ImloSetup.exe", "--quiet", home, Temp());
        Assert.Contains("LibreOffice topilmadi", Log(home));
        Assert.Equal("3", Values(home, Addin)["LoadBehavior"]);
    }
}
