using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

public class TweakTests
{
    const string Packages = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";

    [Test]
    public void AllHoldsTheTwentyNineItemsTheTexts()
    {
        Assert.AreEqual(29, Tweak.All.Count);
    }

    [Test]
    public void RegistryTweakWritesAndRestoringDeletesTheValue()
    {
        Tweak t = Seed.Tweak("关闭遥测数据收集");
        Assert.IsFalse(t.Get());
        Assert.IsTrue(t.Set(true));
        Assert.IsTrue(t.Get());
        Assert.AreEqual(0, Sys.RegInt("HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection", "AllowTelemetry", -1));
        Assert.IsTrue(t.Set(false));
        Assert.IsFalse(t.Get());
        Assert.AreEqual(-1, Sys.RegInt("HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection", "AllowTelemetry", -1));
    }

    [Test]
    public void ServiceTweakDisablesThroughScAndRestoresItsDefaultMode()
    {
        Seed.Dword(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\DiagTrack", "Start", 2);
        Tweak t = Seed.Tweak("停用遥测服务");
        Assert.IsFalse(t.Get());
        Assert.IsTrue(t.Set(true));
        Assert.AreEqual(4, Sys.SvcStart("DiagTrack"));
        Assert.IsTrue(t.Get());
        Assert.IsTrue(t.Set(false));
        Assert.AreEqual(2, Sys.SvcStart("DiagTrack"));
    }

    [Test]
    public void HibernateTweakSwitchesThroughPowercfg()
    {
        Tweak t = Seed.Tweak("关闭休眠");
        Assert.IsTrue(t.Set(true));
        Assert.IsTrue(Sys.HibernateOff());
        Assert.IsTrue(t.Set(false));
        Assert.IsFalse(t.Get());
    }

    [Test]
    public void PackageTweakRemovesAndReRegistersFromWindowsApps()
    {
        Registry.CurrentUser.CreateSubKey(Packages + "\\Microsoft.GetHelp_10.1_x64__8wekyb3d8bbwe").Close();
        Seed.File("WindowsApps/Microsoft.GetHelp_10.1_x64__8wekyb3d8bbwe/AppxManifest.xml", "<Package/>");
        Tweak t = Seed.Tweak("卸载获取帮助");
        Assert.IsFalse(t.Get());
        Assert.IsTrue(t.Set(true));
        Assert.IsFalse(Sys.PkgRegistered("Microsoft.GetHelp"));
        Assert.IsTrue(t.Set(false));
        Assert.IsTrue(Sys.PkgRegistered("Microsoft.GetHelp"));
    }

    [Test]
    public void EveryRecommendedItemTurnsOnAndBackOff()
    {
        Seed.Dword(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\DiagTrack", "Start", 2);
        Seed.Dword(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dmwappushservice", "Start", 3);
        foreach (Tweak t in Tweak.All) if (t.Recommended) Assert.IsTrue(t.Set(true) && t.Get(), t.Name + " " + Sys.LastError);
        foreach (Tweak t in Tweak.All) if (t.Recommended) Assert.IsTrue(t.Set(false) && !t.Get(), t.Name + " " + Sys.LastError);
    }

    [Test]
    public void PageAppliesOnlyPendingRowsAndReportsTheCount()
    {
        Tweak t = Seed.Tweak("关闭广告 ID");
        using (var f = new MainForm(3))
        {
            f.Show();
            TweakRow row = null;
            foreach (TweakRow r in Rows(f.Tweaks)) if (r.T == t) row = r;
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(row.Sw, new object[] { System.EventArgs.Empty });   // a click only marks the row pending
            Application.DoEvents();
            Assert.IsTrue(row.Pending);
            Assert.IsFalse(t.Get());
            f.Tweaks.Apply();
            for (int i = 0; i < 100 && row.Pending; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.IsFalse(row.Pending);
            Assert.IsTrue(t.Get());
            StringAssert.StartsWith("已应用 1 / 1 项", Seed.Status(f));
            t.Set(false);
        }
    }

    static System.Collections.Generic.List<TweakRow> Rows(TweakPage p)
    {
        return (System.Collections.Generic.List<TweakRow>)typeof(TweakPage).GetField("rows",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(p);
    }
}
