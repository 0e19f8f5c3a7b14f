using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

public class SoftTests
{
    static void Uninstall(RegistryKey root, string path, string id, string name, string ver)
    {
        using (var k = root.CreateSubKey(path + "\\" + id)) { k.SetValue("DisplayName", name); k.SetValue("DisplayVersion", ver); }
    }

    static SoftPage.Entry Entry(SoftPage p, string name)
    {
        foreach (SoftPage.Entry e in (List<SoftPage.Entry>)Seed.Get(p, "all")) if (e.Name == name) return e;
        return null;
    }

    [Test]
    public void ReadsVersionsFromTheThreeUninstallKeysFiltersAndOpensTheSite()
    {
        const string u = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", wow = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", user = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        Uninstall(Registry.LocalMachine, u, "chrome", "Google Chrome", "120.0");
        Uninstall(Registry.LocalMachine, wow, "wxwork", "企业微信", "4.1");
        Uninstall(Registry.CurrentUser, user, "wxim", "微信输入法", "1.2");
        try
        {
            using (var f = new MainForm(5))
            {
                f.Show();
                f.Softs.ActivatePage();
                Assert.AreEqual("120.0", Entry(f.Softs, "Chrome").Ver);
                Assert.AreEqual("4.1", Entry(f.Softs, "企业微信").Ver);
                Assert.AreEqual("1.2", Entry(f.Softs, "微信输入法").Ver);
                // 微信's Skip words veto both records that contain its name.
                Assert.IsFalse(Entry(f.Softs, "微信").Found);

                ((TextBox)Seed.Get(f.Softs, "search")).Text = " 微信 ";
                Assert.AreEqual("匹配 3 个 · 已装 2 个", ((Label)Seed.Get(f.Softs, "info")).Text);

                SoftRow row = Seed.Find<SoftRow>(f.Softs, delegate(SoftRow r) { return r.E.Name == "企业微信"; });
                Seed.Click(row, "官网下载");
                Assert.That(Seed.Status(f), Is.EqualTo("已打开 企业微信 官网：https://work.weixin.qq.com/").Or.StartsWith("打不开链接："));
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(u + "\\chrome");
            Registry.LocalMachine.DeleteSubKeyTree(wow + "\\wxwork");
            Registry.CurrentUser.DeleteSubKeyTree(user + "\\wxim");
        }
    }
}
