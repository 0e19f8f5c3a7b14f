using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using SwiftTune;

public class DriverTests
{
    static List<DriverRow> Rows(DriverPage p)
    {
        var l = new List<DriverRow>();
        foreach (Control c in ((FlowLayoutPanel)Seed.Get(p, "flow")).Controls) if (c is DriverRow) l.Add((DriverRow)c);
        return l;
    }

    static string Found(DriverPage p)
    {
        var s = new List<string>();
        foreach (DriverRow r in Rows(p)) s.Add(r.E.Cat + ":" + r.E.Device + ":" + r.E.Brand);
        return string.Join("\n", s.ToArray());
    }

    [Test]
    public void DetectsDevicesOpensTheVendorPageAndRedetects()
    {
        string wmi = Path.Combine(TestEnv.State, "wmi-driver.txt");
        File.WriteAllLines(wmi, new[] {
            "Win32_VideoController\tName=AMD Radeon RX 6600",
            "Win32_VideoController\tName=Microsoft Basic Display Adapter",
            "Win32_Processor\tName=AMD Ryzen 5 7600",
            "Win32_BaseBoard\tManufacturer=Micro-Star International Co., Ltd.\tProduct=MAG B650M",
            "Win32_NetworkAdapter\tName=Realtek Gaming 2.5GbE\tPhysicalAdapter=TRUE",
            "Win32_NetworkAdapter\tName=Hyper-V Virtual Ethernet Adapter\tPhysicalAdapter=TRUE",
            "Win32_NetworkAdapter\tName=Intel(R) Wi-Fi 6E AX211\tPhysicalAdapter=FALSE",
            "Win32_SoundDevice\tName=NVIDIA High Definition Audio" });
        Environment.SetEnvironmentVariable("SWIFTTUNE_WMI", wmi);
        try
        {
            using (var f = new MainForm(4))
            {
                f.Show();
                f.Drivers.ActivatePage();
                Assert.AreEqual("显卡:AMD Radeon RX 6600:AMD\n处理器:AMD Ryzen 5 7600:AMD\n主板:Micro-Star International Co., Ltd. MAG B650M:微星 MSI\n"
                    + "网卡:Realtek Gaming 2.5GbE:Realtek\n声卡:NVIDIA High Definition Audio:NVIDIA", Found(f.Drivers));

                // This host's Mono finds xdg-open but never runs it, so the click reports the failure.
                Assert.AreEqual("https://www.msi.cn/support", Rows(f.Drivers)[2].E.Url);
                Seed.Click(Rows(f.Drivers)[2], "官网驱动");
                Assert.That(Seed.Status(f), Is.EqualTo("已打开：https://www.msi.cn/support").Or.StartsWith("打不开链接："));

                File.WriteAllLines(wmi, new[] { "Win32_VideoController\tName=Moore Threads MTT S80" });
                Seed.Click(f.Drivers, "重新检测");
                Assert.AreEqual(1, Rows(f.Drivers).Count);
                Assert.AreEqual("未识别品牌", Rows(f.Drivers)[0].E.Brand);
                Assert.AreEqual("https://cn.bing.com/search?q=" + Uri.EscapeDataString("显卡 驱动 官方 驱动 下载"), Rows(f.Drivers)[0].E.Url);

                File.WriteAllText(wmi, "");
                Seed.Click(f.Drivers, "重新检测");
                Assert.AreEqual("检测到 0 个可跳转的硬件", ((Label)Seed.Get(f.Drivers, "info")).Text);
            }
        }
        finally { Environment.SetEnvironmentVariable("SWIFTTUNE_WMI", null); }
    }
}
