using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

public class EnvTests
{
    static EnvRow Row(EnvPage p, string name) { return Seed.Find<EnvRow>(p, delegate(EnvRow r) { return r.T.Name.StartsWith(name); }); }

    static string State(EnvRow r) { return ((Label)Seed.Get(r, "state")).Text; }

    [Test]
    public void DetectsRuntimesRunsTheRepairsAndReportsAnUnreachableDownload()
    {
        Seed.Dword(Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed", 1);
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86")) k.SetValue("Version", "v14.38.33130.00");
        Seed.Dword(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040);
        Seed.File("corrupt-files.txt", "C:\\Windows\\System32\\msvcp_win.dll\n");
        string log = Path.Combine(Path.GetTempPath(), "SwiftTune.log");
        try
        {
            using (var f = new MainForm(6))
            {
                f.Show();
                f.Env.ActivatePage();
                Assert.AreEqual("运行库：3 项已装 · 1 项缺失 · 修复项按需", ((Label)Seed.Get(f.Env, "info")).Text);
                Assert.AreEqual("已安装", State(Row(f.Env, "Microsoft Visual C++ 2015-2022 (x86)")));
                Assert.AreEqual("未安装", State(Row(f.Env, "DirectX")));

                EnvRow dism = Row(f.Env, "修复系统组件存储");
                Seed.Click(dism, "执行");
                Seed.Click(Row(f.Env, "扫描并修复系统文件"), "执行");
                Assert.AreEqual("有任务正在执行，等它跑完再点下一个", Seed.Status(f));
                Seed.Until(delegate { return State(dism) == "已执行"; });
                Assert.AreEqual("修复系统组件存储（DISM） 已执行完成，建议重启后再看效果", Seed.Status(f));
                Assert.AreEqual("", File.ReadAllText(Path.Combine(TestEnv.State, "corrupt-files.txt")).Trim());
                StringAssert.Contains("环境修复 [修复系统组件存储（DISM）] 输出：", File.ReadAllText(log));
                StringAssert.Contains("已修复组件存储中的 1 处损坏", File.ReadAllText(log));

                EnvRow net = Row(f.Env, "重置网络栈");
                Seed.Click(net, "执行");
                Seed.Until(delegate { return State(net) == "已执行"; });
                Assert.AreEqual(2, File.ReadAllLines(Path.Combine(TestEnv.State, "network-resets.txt")).Length);

                EnvRow dx = Row(f.Env, "DirectX");
                File.Delete(Path.Combine(Path.GetTempPath(), "SwiftTune/" + dx.T.FileName));
                dx.T.Url = "http://127.0.0.1:1/directx.exe";
                Seed.Click(dx, "安装");
                Seed.Until(delegate { return State(dx) == "失败"; });
                StringAssert.StartsWith("DirectX 9.0c 运行库 失败：", Seed.Status(f));

                // A download cut off after 600 KB of 2 MB leaves no installer to be reused next time.
                var server = new TcpListener(IPAddress.Loopback, 0);
                server.Start();
                server.BeginAcceptTcpClient(delegate(IAsyncResult ar)
                {
                    using (TcpClient c = server.EndAcceptTcpClient(ar))
                    {
                        NetworkStream s = c.GetStream();
                        s.Read(new byte[4096], 0, 4096);
                        byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2000000\r\n\r\n");
                        s.Write(head, 0, head.Length);
                        s.Write(new byte[600 * 1024], 0, 600 * 1024);
                    }
                }, null);
                dx.T.Url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/directx.exe";
                Seed.Click(dx, "安装");
                Seed.Until(delegate { return State(dx) == "失败"; });
                server.Stop();
                Assert.IsFalse(File.Exists(Path.Combine(Path.GetTempPath(), "SwiftTune/" + dx.T.FileName)));

                // A repair that ends after its row was rebuilt by a re-detect frees the page for the next one.
                Seed.Click(Row(f.Env, "扫描并修复系统文件"), "执行");
                f.Env.Reload();
                Seed.Until(delegate { return Seed.Status(f) == "扫描并修复系统文件（SFC） 已执行完成，建议重启后再看效果"; });
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
        }
    }
}
