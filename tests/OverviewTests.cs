using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

public class OverviewTests
{
    const string Cpu = "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", Nt = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

    [Test]
    public void CardsFillFromTheMachineAndRefreshRereads()
    {
        using (var k = Registry.LocalMachine.CreateSubKey(Cpu)) k.SetValue("ProcessorNameString", "AMD Ryzen 7 7800X3D 8-Core Processor  ");
        using (var k = Registry.LocalMachine.CreateSubKey(Nt)) { k.SetValue("CurrentBuild", "22631"); k.SetValue("UBR", 4602, RegistryValueKind.DWord); }
        using (var f = new MainForm(0))
        {
            f.Show();
            f.Overview.ActivatePage();
            var vals = (Label[])Seed.Get(f.Overview, "vals");
            var subs = (Label[])Seed.Get(f.Overview, "subs");
            Assert.AreEqual("AMD Ryzen 7 7800X3D 8-Core", vals[0].Text);
            StringAssert.IsMatch(@"^[1-9][0-9.]* GB$", vals[1].Text);
            StringAssert.StartsWith("已用 ", subs[1].Text);
            Assert.AreEqual("NVIDIA GeForce RTX 4060 + Intel(R) UHD Graphics 770", vals[2].Text);
            StringAssert.StartsWith("Build 22631.4602", subs[3].Text);
            Assert.AreEqual("读取失败", vals[4].Text);   // Mono has no drive C:
            StringAssert.EndsWith(" 分", vals[5].Text);
            Assert.AreEqual(Sys.ActivePowerPlan(), vals[6].Text);
            Assert.AreNotEqual("未知方案", vals[6].Text);
            StringAssert.EndsWith(" / 29 项", vals[7].Text);
            Assert.AreEqual("DDR4 3200  16GB ×2", vals[8].Text);

            using (var k = Registry.LocalMachine.CreateSubKey(Cpu)) k.SetValue("ProcessorNameString", "Intel(R) Core(TM) i5 CPU 750");
            Seed.Click(f.Overview, "刷新信息");
            Assert.AreEqual("Intel(R) Core(TM) i5 750", vals[0].Text);
        }
    }

    [Test]
    public void CleanTempDeletesTheTempFilesAndReportsTheFreedSize()
    {
        foreach (string x in Directory.GetFiles(Path.GetTempPath())) File.Delete(x);
        string a = Path.Combine(Path.GetTempPath(), "a.tmp"), b = Path.Combine(Path.GetTempPath(), "b.log");
        File.WriteAllBytes(a, new byte[3072]); File.WriteAllBytes(b, new byte[2048]);
        using (var f = new MainForm(0))
        {
            f.Show();
            Seed.Click(f.Overview, "清理临时文件");
            Assert.IsFalse(File.Exists(a) || File.Exists(b));
            Assert.IsTrue(Directory.Exists(TestEnv.State));
            StringAssert.StartsWith("临时文件清理完成，释放 5 KB", Seed.Status(f));
        }
    }

    [Test]
    public void OneClickAppliesTheRecommendedItemsOnlyAfterConfirming()
    {
        Tweak t = Seed.Tweak("关闭广告 ID");
        using (var f = new MainForm(0))
        {
            f.Show();
            Seed.Answer(DialogResult.Cancel);
            f.OneClickOptimize();
            Assert.IsFalse(t.Get());
            Seed.Answer(DialogResult.OK);
            f.OneClickOptimize();
            Seed.Until(delegate { return Seed.Status(f).StartsWith("一键优化完成"); });
            Assert.IsTrue(t.Get());
            Seed.Answer(DialogResult.OK);
            f.OneClickRestore();
            Seed.Until(delegate { return Seed.Status(f) == "已把推荐项还原为系统默认状态"; });
            Assert.IsFalse(t.Get());
        }
    }
}
