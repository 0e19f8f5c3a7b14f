using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using SwiftTune;

public class CleanTests
{
    static object Item(CleanPage p, string name)
    {
        foreach (object it in (IList)Seed.Get(p, "items")) if ((string)it.GetType().GetField("Name").GetValue(it) == name) return it;
        return null;
    }

    static string Size(CleanPage p, string name) { object it = Item(p, name); return ((Label)it.GetType().GetField("Size").GetValue(it)).Text; }

    static void Bytes(string path, int n) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, new byte[n]); }

    static void Scanned(CleanPage p) { Seed.Until(delegate { return ((Label)Seed.Get(p, "total")).Text.StartsWith("可清理总计"); }); }

    [Test]
    public void ScansTheCachesCleansAfterTheConfirmationAndRunsTheShellCommands()
    {
        string temp = Path.Combine(TestEnv.State, "user-temp");
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string explorer = Path.Combine(local, @"Microsoft\Windows\Explorer"), shader = Path.Combine(local, "D3DSCache");
        Bytes(Path.Combine(temp, "a.tmp"), 2048); Bytes(Path.Combine(temp, "sub/b.tmp"), 1024);
        Bytes(Path.Combine(explorer, "iconcache_32.db"), 2048); Bytes(Path.Combine(explorer, "notes.txt"), 5000);
        Bytes(Path.Combine(shader, "x/shader.bin"), 100);
        using (var f = new MainForm(7))
        {
            f.Show();
            Scanned(f.Clean);
            // The user temp folder of this run also holds the tests' state, so the card is pointed at a folder of its own.
            object t = Item(f.Clean, "用户临时文件");
            t.GetType().GetField("Paths").SetValue(t, new[] { temp });
            f.Clean.Scan();
            Scanned(f.Clean);
            Assert.AreEqual("3 KB / 2 个", Size(f.Clean, "用户临时文件"));
            Assert.AreEqual("7 KB / 2 个", Size(f.Clean, "缩略图与图标缓存"));
            Assert.AreEqual("100 B / 1 个", Size(f.Clean, "DirectX 着色器缓存"));
            Assert.AreEqual("空", Size(f.Clean, "Windows 更新缓存"));

            Seed.Answer(DialogResult.Cancel);
            Seed.Click(f.Clean, "清理选中");
            Assert.IsTrue(File.Exists(Path.Combine(temp, "a.tmp")));

            Seed.Answer(DialogResult.OK);
            Seed.Click(f.Clean, "清理选中");
            Assert.AreEqual("清理完成：释放 9 KB", Seed.Status(f));
            Assert.AreEqual(0, Directory.GetFileSystemEntries(temp).Length + Directory.GetFileSystemEntries(explorer).Length + Directory.GetFileSystemEntries(shader).Length);
            Scanned(f.Clean);
            Assert.AreEqual("空", Size(f.Clean, "用户临时文件"));

            Seed.File("dns-cache.txt", "example.com A 93.184.216.34\n");
            Seed.Click(f.Clean, "刷新 DNS");
            Assert.AreEqual("DNS 缓存已刷新", Seed.Status(f));
            Assert.AreEqual("", File.ReadAllText(Path.Combine(TestEnv.State, "dns-cache.txt")).Trim());

            Seed.File("shell.txt", "running 4000\n");
            Seed.Click(f.Clean, "重建图标缓存");
            Assert.AreEqual("资源管理器已重启，图标缓存已重建", Seed.Status(f));
            Seed.Until(delegate { return File.ReadAllText(Path.Combine(TestEnv.State, "shell.txt")).Trim() == "running 4004"; });

            Seed.File("C/$Recycle.Bin/S-1-5-21/$R1.txt", "x");
            Seed.Click(f.Clean, "清空回收站");
            Assert.AreEqual("回收站已清空", Seed.Status(f));
            Assert.IsFalse(Directory.Exists(Path.Combine(TestEnv.State, "C/$Recycle.Bin")));
        }
    }
}
