using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

public class StartupTests
{
    const string Run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string Wow = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";

    static List<StartupRow> Rows(StartupPage p)
    {
        var l = new List<StartupRow>();
        foreach (Control c in ((FlowLayoutPanel)Seed.Get(p, "flow")).Controls) if (c is StartupRow) l.Add((StartupRow)c);
        return l;
    }

    static StartupRow Row(StartupPage p, string name)
    {
        foreach (StartupRow r in Rows(p)) if (r.It.Name == name) return r;
        return null;
    }

    static string BackupPath()
    {
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SwiftTune/startup_disabled.tsv");
    }

    static string Backup()
    {
        string p = BackupPath();
        return File.Exists(p) ? File.ReadAllText(p) : "";
    }

    [Test]
    public void ListsTheRunKeysOfBothHivesAndFiltersBySearchText()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("ListUser", "\"C:\\Apps\\user.exe\" -min");
        using (var k = Registry.LocalMachine.CreateSubKey(Run)) k.SetValue("ListMachine", "C:\\Apps\\machine.exe");
        using (var k = Registry.LocalMachine.CreateSubKey(Wow)) k.SetValue("ListOld", "C:\\Apps\\old32.exe /tray");
        using (var f = new MainForm(2))
        {
            f.Show();
            f.Startup.ActivatePage();
            Assert.AreEqual("注册表 · 当前用户 Run", Row(f.Startup, "ListUser").It.Source);
            Assert.AreEqual("注册表 · 所有用户 Run", Row(f.Startup, "ListMachine").It.Source);
            Assert.AreEqual("注册表 · 所有用户 Run（32位）", Row(f.Startup, "ListOld").It.Source);
            int all = Rows(f.Startup).Count;
            var search = (TextBox)Seed.Get(f.Startup, "search");
            search.Text = "old32";
            Assert.AreEqual(1, Rows(f.Startup).Count);
            Assert.IsNotNull(Row(f.Startup, "ListOld"));
            search.Text = "  ";
            Assert.AreEqual(all, Rows(f.Startup).Count);
            search.Text = "no-such-entry";
            Assert.IsNotNull(Seed.Find<Label>(f.Startup, delegate(Label l) { return l.Text == "没有匹配的启动项"; }));
        }
    }

    [Test]
    public void DisablingBacksTheValueUpAndEnablingPutsItBackExactly()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("Toggle", "%ProgramFiles%\\Toggle\\t.exe", RegistryValueKind.ExpandString);
        using (var f = new MainForm(2))
        {
            f.Show();
            f.Startup.ActivatePage();
            Row(f.Startup, "Toggle").Sw.SetOn(false, true);
            Assert.AreEqual("已禁用自启：Toggle", Seed.Status(f));
            using (var k = Registry.CurrentUser.OpenSubKey(Run)) Assert.IsNull(k.GetValue("Toggle"));
            StringAssert.Contains("HKCU\t" + Run + "\tToggle\t2\t%ProgramFiles%\\Toggle\\t.exe\n", Backup());
            Assert.IsFalse(Row(f.Startup, "Toggle").It.Enabled);

            Row(f.Startup, "Toggle").Sw.SetOn(true, true);
            Assert.AreEqual("已恢复自启：Toggle", Seed.Status(f));
            using (var k = Registry.CurrentUser.OpenSubKey(Run))
            {
                Assert.AreEqual(RegistryValueKind.ExpandString, k.GetValueKind("Toggle"));
                Assert.AreEqual("%ProgramFiles%\\Toggle\\t.exe", k.GetValue("Toggle", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
            StringAssert.DoesNotContain("\tToggle\t", Backup());
            Assert.IsTrue(Row(f.Startup, "Toggle").It.Enabled);

            // Multi-string and binary values come back with their data, not only their type.
            using (var k = Registry.CurrentUser.CreateSubKey(Run))
            {
                k.SetValue("Multi", new[] { "m.exe", "-tray" }, RegistryValueKind.MultiString);
                k.SetValue("Bin", new byte[] { 1, 2, 255 }, RegistryValueKind.Binary);
            }
            f.Startup.ActivatePage();
            foreach (string n in new[] { "Multi", "Bin", "Multi", "Bin" }) Row(f.Startup, n).Sw.SetOn(!Row(f.Startup, n).It.Enabled, true);
            using (var k = Registry.CurrentUser.OpenSubKey(Run))
            {
                CollectionAssert.AreEqual(new[] { "m.exe", "-tray" }, (string[])k.GetValue("Multi"));
                CollectionAssert.AreEqual(new byte[] { 1, 2, 255 }, (byte[])k.GetValue("Bin"));
            }
        }
    }

    [Test]
    public void AFailedToggleShowsTheReasonAndWritesNoBackup()
    {
        using (var f = new MainForm(2))
        {
            f.Show();
            f.Startup.ActivatePage();
            var it = new StartupPage.Item { Name = "Lost", Hive = "HKCU", Key = "Software\\Gone\\Missing", ValueName = "Lost", Data = "lost.exe", Command = "lost.exe", Source = "注册表 · 当前用户 Run", Enabled = true };
            typeof(StartupPage).GetMethod("Apply", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f.Startup, new object[] { it, false });
            Assert.AreEqual("操作失败：Lost —— 打不开注册表键", Seed.Status(f));
            Assert.AreEqual("", Sys.LastError);
            StringAssert.DoesNotContain("\tLost\t", Backup());

            // When the backup line cannot be written, the value stays where it was.
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("Stay", "stay.exe");
            string p = BackupPath();
            string before = Backup();
            File.Delete(p);
            Directory.CreateDirectory(p);
            f.Startup.ActivatePage();
            Row(f.Startup, "Stay").Sw.SetOn(false, true);
            Directory.Delete(p);
            File.WriteAllText(p, before);
            StringAssert.StartsWith("操作失败：Stay", Seed.Status(f));
            using (var k = Registry.CurrentUser.OpenSubKey(Run)) Assert.AreEqual("stay.exe", k.GetValue("Stay"));
        }
    }

    [Test]
    public void ShortBackupLinesAreSkipped()
    {
        string p = BackupPath();
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.AppendAllText(p, "HKCU\t" + Run + "\tBroken\n\nHKLM\t" + Run + "\tKept\t1\tkept.exe\n");
        using (var f = new MainForm(2))
        {
            f.Show();
            f.Startup.ActivatePage();
            Assert.IsNull(Row(f.Startup, "Broken"));
            Assert.IsFalse(Row(f.Startup, "Kept").It.Enabled);
            Row(f.Startup, "Kept").Sw.SetOn(true, true);
            using (var k = Registry.LocalMachine.OpenSubKey(Run)) Assert.AreEqual("kept.exe", k.GetValue("Kept"));
        }
    }
}
