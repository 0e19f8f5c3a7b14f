/*
 * Builds a page of runtime installs and system repair commands. Build creates the task list,
 * Reload checks each runtime and draws one EnvRow per task with a state label, and a row's button
 * click goes to Run. Run lets only one task work at a time through the busy flag, does the work on
 * a thread-pool thread and sends every UI update back through UiOn. Runtime tasks are downloaded
 * to a temp folder, reusing an earlier file that is large enough, then installed directly or, for
 * two-stage packages, extracted first. Repair tasks run a command and log a shortened copy of its
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SwiftTune
{
    // 「环境」页：把游戏 / 软件最常缺的几样东西一次补齐——VC++ 2015-2022（双架构）、.NET 4.8、DirectX 9
    // Home 版用户经常踩的坑：装了某款软件提示缺 msvcp140.dll / d3dx9_43.dll / xinput 之类，自己根本找不到对的运行库。
    // 装前先识别每一项的已安装情况，已装的也允许重装覆盖。
    internal class EnvPage : UserControl
    {
        /// <summary>
        /// Used for status messages and passed on to every row.
        /// </summary>
        private readonly MainForm owner;
        /// <summary>
        /// The ScrollBox's flow panel; it holds only rows and the one group heading, which Reload
        /// rebuilds each time.
        /// </summary>
        private readonly FlowLayoutPanel flow;
        private readonly ScrollBox scroll;
        private readonly Label info;
        /// <summary>
        /// Set on the UI thread when a task starts and cleared on the UI thread in Run's final
        /// callback, so a second click while a task runs is refused.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The toolbar gets a fixed 56-pixel row and the scroll area gets the rest. The footer is
        /// added to the page itself rather than the stack and is docked to the bottom.
        /// </summary>
        public EnvPage(MainForm o)
        {
            owner = o;
            BackColor = Theme.Bg;

            StackPanel stack = new StackPanel();
            stack.Dock = DockStyle.Fill;
            Controls.Add(stack);

            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 56;
            bar.BackColor = Theme.Bg;
            Button redo = Ui.FlatButton("重新检测", null, null);
            redo.Width = 92;
            redo.Location = new Point(0, 6);
            redo.Click += delegate { Reload(); };
            info = new Label();
            info.Font = Theme.Small;
            info.ForeColor = Theme.Muted;
            info.BackColor = Theme.Bg;
            info.AutoSize = true;
            info.Location = new Point(104, 15);
            bar.Controls.Add(redo);
            bar.Controls.Add(info);
            stack.AddRow(bar, 56);

            scroll = new ScrollBox();
            scroll.Dock = DockStyle.Fill;
            stack.AddRow(scroll, -1);
            flow = scroll.Flow;
            // Row widths follow the flow's client area, for example when a vertical scrollbar
            // appears or the window is resized.
            flow.ClientSizeChanged += delegate { SyncWidths(); };

            Label foot = new Label();
            foot.Text = "上面 4 项运行库是新系统建议补齐的，需要联网下载后静默安装，装完一般要重启一次。下面 3 项是系统疑难修复，正常系统不用执行。";
            foot.Font = Theme.Small;
            foot.ForeColor = Theme.Muted;
            foot.BackColor = Theme.Bg;
            foot.AutoSize = true;
            foot.Dock = DockStyle.Bottom;
            foot.Padding = new Padding(2, 6, 0, 2);
            Controls.Add(foot);
        }

        public override string ToString() { return "环境"; }

        /// <summary>
        /// Each activation runs detection again from scratch.
        /// </summary>
        public void ActivatePage() { Reload(); }

        public void Reload()
        {
            // Calls made before the control has a window handle do nothing, so the first real
            // build waits until the page is shown.
            if (!IsHandleCreated) return;
            // Build makes new Task objects on every call, so new rows never share a task with rows
            // being disposed.
            List<Task> items = Build();
            flow.SuspendLayout();
            // Copying the controls first allows disposing them after Clear; Clear only detaches
            // controls and does not dispose them.
            Control[] old = new Control[flow.Controls.Count];
            flow.Controls.CopyTo(old, 0);
            flow.Controls.Clear();
            foreach (Control c in old) c.Dispose();

            // Only runtime tasks are counted. A check that throws gives null, which adds to miss
            // but shows the neutral "pending install" state, not "not installed".
            int ok = 0, miss = 0;
            bool capHeaded = false;
            foreach (Task t in items)
            {
                bool? yes = null;
                if (!t.IsCommand && t.Installed != null)
                {
                    try { yes = t.Installed(); } catch { yes = null; }
                    if (yes == true) ok++;
                    else miss++;
                }
                // The heading goes in once, before the first command task; this relies on Build
                // putting every command after the runtimes.
                if (t.IsCommand && !capHeaded)
                {
                    capHeaded = true;
                    Label head = new Label();
                    head.Text = "系统疑难修复 · 只在系统真出问题时才执行（正常新系统不用点）";
                    head.Font = Theme.Small;
                    head.ForeColor = Theme.Muted;
                    head.BackColor = Theme.Bg;
                    head.AutoSize = false;
                    head.Height = 34;
                    head.Padding = new Padding(2, 12, 0, 0);
                    // 分组标题和运行库行是 FlowLayoutPanel 的兄弟控件，不是行本身，不能塞进 EnvRow 里
                    // 这里用 Tag 标记成"分组标题"——SyncWidths 会把它们和每行一起铺满可视宽度。
                    head.Tag = "cap";
                    flow.Controls.Add(head);
                }
                EnvRow row = new EnvRow(t, owner);
                // EnvRow raises the event with itself as sender, so the cast gives the row whose
                // button was clicked.
                row.ActionClicked += delegate(object s, EventArgs e) { Run((EnvRow)s); };
                // Three states plus one fallback: installed rows offer reinstall, missing rows
                // keep the install button, commands get "on demand" with an execute button, and
                // failed checks show "pending install".
                if (yes == true)
                {
                    row.SetState("已安装", Theme.Green);
                    row.SetButton("重装");
                }
                else if (yes == false)
                {
                    row.SetState("未安装", Theme.Orange);
                }
                else if (t.IsCommand)
                {
                    row.SetState("按需", Theme.Muted);
                    row.SetButton("执行");
                }
                else
                {
                    row.SetState("待安装", Theme.Muted);
                }
                flow.Controls.Add(row);
            }
            info.Text = "运行库：" + ok + " 项已装 · " + miss + " 项缺失 · 修复项按需";
            info.Location = new Point(104, 15);
            // Widths are set before ResumeLayout, so the flow arranges the new rows only once, at
            // their final width.
            SyncWidths();
            flow.ResumeLayout();
        }

        // 行宽必须跟着视口走——行里的「安装」按钮用 Right 锚定、描述用左锚定横向铺满，
        // 跟首页状态/动态一个写法（不跟手算的话，切大窗口再切回来会变形）
        private void SyncWidths()
        {
            // Example: a client width of 800 with 10 pixels of horizontal padding gives vw 790; a
            // row's margin has zero left and right, so each row becomes 790 wide, and so does the
            // heading.
            int vw = flow.ClientSize.Width - flow.Padding.Horizontal;
            // A zero or negative width means the panel is not sized yet; keeping the old widths
            // avoids shrinking rows to nothing.
            if (vw <= 0) return;
            foreach (Control c in flow.Controls)
            {
                EnvRow r = c as EnvRow;
                if (r != null) r.Width = vw - r.Margin.Horizontal;
                else if ((c.Tag as string) == "cap") c.Width = vw; // 分组标题同样铺满
            }
        }

        /// <summary>
        /// Gives seven tasks in a fixed order: x64 and x86 runtimes, the framework, DirectX, then
        /// three repair commands. Reload's heading logic and the footer's "4 plus 3" text both
        /// depend on this order.
        /// </summary>
        private List<Task> Build()
        {
            List<Task> list = new List<Task>();
            // 双架构：64 位系统上不少游戏和软件是 32 位程序，只装 x64 它照样缺
            foreach (string arch in new string[] { "x64", "x86" })
            {
                // A per-iteration copy, so each Installed delegate checks its own architecture
                // string.
                string a = arch;
                list.Add(new Task
                {
                    Name = "Microsoft Visual C++ 2015-2022 (" + a + ")",
                    Desc = "绝大多数游戏和软件依赖的运行库，缺了会报「找不到 msvcp140.dll」",
                    Url = "https://aka.ms/vs/17/release/vc_redist." + a + ".exe",
                    FileName = "vc_redist." + a + ".exe",
                    Args = "/install /quiet /norestart",
                    Installed = delegate() { return VcInstalled(a); }
                });
            }
            list.Add(new Task
            {
                Name = "Microsoft .NET Framework 4.8",
                Desc = "老游戏、老工具、部分驱动面板必需；Win10 一般自带，Win11 视版本而定",
                Url = "https://go.microsoft.com/fwlink/?LinkId=2088631",
                FileName = "ndp48-x86-x64-allos-enu.exe",
                Args = "/q /norestart",
                Installed = delegate()
                {
                    // A missing key means not installed. A Release value must be at least 528040.
                    // A value that Convert.ToInt32 cannot parse throws, and Reload then counts the
                    // item as missing.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        if (k == null) return false;
                        object v = k.GetValue("Release");
                        return v != null && Convert.ToInt32(v) >= 528040;
                    }
                }
            });
            // DirectX 9 redist 是自解包程序（Jun 2010 约 96MB）：先解包到临时目录，再静默运行里面的 DXSETUP.exe。
            list.Add(new Task
            {
                Name = "DirectX 9.0c 运行库",
                Desc = "补 d3dx9 / xinput 这些老接口，很多老单机和模拟器缺它启动就报错（离线包约 96MB）",
                Url = "https://download.microsoft.com/download/8/4/A/84A35BF1-DAFE-4AE8-82AF-AD2AE20B6B14/directx_Jun2010_redist.exe",
                FileName = "directx_Jun2010_redist.exe",
                TwoStage = true,
                ExtractArgs = "/Q /T:{0}",
                Stage2Exe = "DXSETUP.exe",
                Stage2Args = "/silent",
                Installed = delegate()
                {
                    // Either DLL in the system folder counts as installed. Having only one of the
                    // two is enough.
                    string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    return File.Exists(Path.Combine(sys, "d3dx9_43.dll")) ||
                           File.Exists(Path.Combine(sys, "xinput1_3.dll"));
                }
            });
            // 修复类排在最后：是「能修就修」的疑难杂症，不是每台新机器都要点的，
            // 所以不做 installed 识别，按钮会常驻而不是「重装」。
            list.Add(Cmd("修复系统组件存储（DISM）", "更新失败、应用装不上时才用；正常新系统不需要，耗 5-20 分钟，需联网",
                "dism.exe", "/Online /Cleanup-Image /RestoreHealth"));
            list.Add(Cmd("扫描并修复系统文件（SFC）", "怀疑系统文件被破坏时才用，一般排在 DISM 之后；耗 5-15 分钟",
                "sfc.exe", "/scannow"));
            // cmd /c with & runs the second netsh command after the first whatever the first one
            // returns.
            list.Add(Cmd("重置网络栈", "能连上但打不开网页、游戏连不上时用；会清掉静态 IP、DNS 和代理，需重启",
                "cmd.exe", "/c netsh winsock reset & netsh int ip reset"));
            return list;
        }

        // 微软 VC++ 装的 Installed=1，VCRedist 2015+ 共用这个注册表路径（14.0 是沿用代号）
        private static bool VcInstalled(string arch)
        {
            // The native and the WOW6432Node registry views are both checked. The first key with
            // Installed equal to 1, or with any Version value at all, returns true.
            string[] bases = { @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch,
                               @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch };
            foreach (string b in bases)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(b))
                    {
                        if (k == null) continue;
                        object v = k.GetValue("Installed");
                        if (v != null && Convert.ToInt32(v) == 1) return true;
                        if (k.GetValue("Version") != null) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static Task Cmd(string name, string desc, string exe, string args)
        {
            // Command tasks have no Installed delegate, URL or file name. Reload and Run tell them
            // apart through IsCommand.
            return new Task { Name = name, Desc = desc, IsCommand = true, Exe = exe, CmdArgs = args };
        }

        // ---------- 执行 ----------

        private void Run(EnvRow row)
        {
            // A click during another task only shows a status message and resets this row's button
            // text.
            if (busy)
            {
                owner.SetStatus("有任务正在执行，等它跑完再点下一个");
                row.ResetButton();
                return;
            }
            busy = true;
            Task t = row.T;
            row.SetState(t.IsCommand ? "执行中…" : "下载中…", Theme.Accent);
            // Download and install block for minutes, so they run off the UI thread. err keeps the
            // first failure message, and null means success.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                try
                {
                    if (t.IsCommand)
                    {
                        string outp = Sys.Run(t.Exe, t.CmdArgs);
                        Sys.Log("环境修复 [" + t.Name + "] 输出：" + Shorten(outp));
                    }
                    else
                    {
                        // All packages share one folder under the user's temp path, keyed by
                        // FileName, which makes reuse across clicks and sessions possible.
                        string tmp = Path.Combine(Path.GetTempPath(), "SwiftTune");
                        if (!Directory.Exists(tmp)) Directory.CreateDirectory(tmp);
                        string pkg = Path.Combine(tmp, t.FileName);
                        // 已下载过就复用，别每点一次都拉几十上百 MB；也允许删临时目录强制重下
                        bool need = !File.Exists(pkg) || new FileInfo(pkg).Length < 512 * 1024;
                        if (need)
                        {
                            UiOn(row, delegate { row.SetState("下载中…", Theme.Accent); });
                            // The progress callback runs on the worker thread; each percent change
                            // is sent to the row through UiOn.
                            Download(t.Url, pkg, delegate(int pct) { UiOn(row, delegate { row.SetState("下载 " + pct + "%", Theme.Accent); }); });
                        }
                        UiOn(row, delegate { row.SetState("安装中…", Theme.Accent); });

                        if (t.TwoStage)
                        {
                            // DX 这类是自解包的——先拆出真正的 DXSETUP.exe 再跑，直接跑它只会再开一个解包窗口
                            string dir = Path.Combine(tmp, "dx");
                            // Old extraction output is cleared so the existence check below cannot
                            // find a stale DXSETUP. A failed delete is ignored, and
                            // CreateDirectory does not fail on an existing folder.
                            if (Directory.Exists(dir)) { try { Directory.Delete(dir, true); } catch { } }
                            Directory.CreateDirectory(dir);
                            UiOn(row, delegate { row.SetState("解包中…", Theme.Accent); });
                            // The {0} in ExtractArgs becomes the extraction folder, which gives
                            // "/Q /T:" followed by that path.
                            int ec1 = RunExe(pkg, string.Format(t.ExtractArgs, dir));
                            Sys.Log("环境修复 [" + t.Name + "] 解包退出码=" + ec1);
                            if (ec1 != 0) { err = "自解包失败，退出码 " + ec1; }
                            else
                            {
                                string inner = Path.Combine(dir, t.Stage2Exe);
                                if (!File.Exists(inner)) { err = "解包后找不到 " + t.Stage2Exe; }
                                else
                                {
                                    UiOn(row, delegate { row.SetState("安装中…", Theme.Accent); });
                                    int ec2 = RunExe(inner, t.Stage2Args);
                                    Sys.Log("环境修复 [" + t.Name + "] 安装退出码=" + ec2);
                                    // Like the single-stage branch, exit code 3010 counts as
                                    // success here.
                                    if (ec2 != 0 && ec2 != 3010) err = "安装程序返回 " + ec2;
                                }
                            }
                        }
                        else
                        {
                            int ec = RunExe(pkg, t.Args);
                            Sys.Log("环境修复 [" + t.Name + "] 安装退出码=" + ec);
                            // 3010 = 装好了但要重启；其它非 0 才算失败
                            if (ec != 3010 && ec != 0) err = "安装程序返回 " + ec;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a network timeout, an incomplete download or a failed
                    // process start, becomes the row's failure message.
                    err = ex.Message;
                    Sys.Log("环境修复 [" + t.Name + "] 失败：" + ex.Message);
                }
                // 行可能已被重新检测换掉（已释放），收尾挂在页面上，busy 才一定会复位
                UiOn(this, delegate
                {
                    // busy is cleared first, so the page is unlocked even if a later row call
                    // misbehaves.
                    busy = false;
                    row.ResetButton();
                    if (err != null)
                    {
                        row.SetState("失败", Theme.Red);
                        owner.SetStatus(t.Name + " 失败：" + err);
                    }
                    else if (t.IsCommand)
                    {
                        // 按需修复不做「已安装」识别，成功跑完就给个「已执行」
                        row.SetState("已执行", Theme.Green);
                        owner.SetStatus(t.Name + " 已执行完成，建议重启后再看效果");
                    }
                    else
                    {
                        bool yes = false;
                        // The install is confirmed by running the same check that Reload uses. A
                        // check that throws counts as not installed, and the row then shows
                        // "downloaded, pending install" in orange.
                        try { yes = t.Installed != null && t.Installed(); } catch { }
                        row.SetState(yes ? "已安装" : "已下载，待安装", yes ? Theme.Green : Theme.Orange);
                        owner.SetStatus(t.Name + (yes ? " 安装完成" : " 安装程序已运行，若未生效请重启后再检测"));
                    }
                });
            });
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once. If the handle is gone, or the call
        /// throws because the control was disposed, the update is dropped without error.
        /// </summary>
        private void UiOn(Control c, MethodInvoker act)
        {
            try { if (c.IsHandleCreated) c.BeginInvoke(act); }
            catch { }
        }

        // 日志只留开头一截：DISM / SFC 输出几 KB 起步，不裁会把日志文件冲掉
        private static string Shorten(string s)
        {
            // A null output becomes an empty string. Line breaks become spaces, so each log entry
            // stays on one line. Example: a 1,000-character output keeps its first 300 characters
            // followed by an ellipsis.
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= 300 ? s : s.Substring(0, 300) + "…";
        }

        // ---------- 下载 / 运行 ----------

        private static void Download(string url, string dest, Action<int> pct)
        {
            // This setting applies to the whole process, so later web requests also use these
            // protocols. A failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; }
            catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
            // Timeout covers getting the response and ReadWriteTimeout covers each read, so a
            // stalled stream fails after 60 seconds.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = new FileStream(dest + ".part", FileMode.Create, FileAccess.Write))
            {
                // ContentLength is -1 when the server sends no length. Then no progress is
                // reported and the completeness check below is skipped.
                long total = resp.ContentLength;
                long got = 0;
                byte[] buf = new byte[81920];
                int n;
                int lastPct = -1;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, n);
                    got += n;
                    if (total > 0 && pct != null)
                    {
                        // The long arithmetic avoids overflow on large files. Example: 48 MB
                        // received of 96 MB gives 50. The callback fires only when the whole
                        // percent changes, so at most 101 times.
                        int p = (int)(got * 100 / total);
                        if (p != lastPct) { lastPct = p; pct(p); }
                    }
                }
                // 断线时连接可能只是提前结束、不报错：不够 Content-Length 就算下载失败
                if (total > 0 && got < total) throw new IOException("下载不完整：" + got + " / " + total + " 字节");
            }
            // 下完整了才换成正式文件名，半截的只留在 .part 里，下次照样重下
            if (File.Exists(dest)) File.Delete(dest);
            // The finished .part file replaces any existing package of the same name.
            File.Move(dest + ".part", dest);
        }

        /// <summary>
        /// Blocks until the process exits, discards its output and returns the exit code that the
        /// callers check against 0 and 3010.
        /// </summary>
        private static int RunExe(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // ---------- 任务项 ----------

        // TwoStage：有些运行库本体是自解包程序（DX Redist 就是），
        // 先用 ExtractArgs 解包到指定目录，再运行里面的 Stage2Exe
        public class Task
        {
            public string Name;
            public string Desc;
            public bool IsCommand;
            /// <summary>
            /// Reload and Run both call this after catching exceptions, so a throwing check only
            /// changes the state that is shown.
            /// </summary>
            public Func<bool> Installed;   // 运行库：识别是否已装；修复类为 null

            /// <summary>
            /// Url, Args and FileName are read only for runtime tasks; Exe and CmdArgs only when
            /// IsCommand is true.
            /// </summary>
            public string Url;
            public string Args;
            public string Exe;             // 修复类的程序名
            public string CmdArgs;         // 修复类的参数
            public string FileName;        // 下载保存的文件名
            public bool TwoStage;
            public string ExtractArgs;     // 第一段解包参数，{0} 是目标目录
            public string Stage2Exe;
            public string Stage2Args;
        }
    }

    // 环境页的一行：运行库名字 + 简介 + 已装状态 + 安装/执行按钮
    internal class EnvRow : Card
    {
        /// <summary>
        /// Raised with the row as sender when its action button is clicked.
        /// </summary>
        public event EventHandler ActionClicked;

        /// <summary>
        /// The task this row shows; Run reads it to decide what to download or execute.
        /// </summary>
        public readonly EnvPage.Task T;
        private readonly Label name;
        private readonly Label desc;
        private readonly Label state;
        private readonly Button act;
        private bool hover;

        /// <summary>
        /// The row starts 600 wide and reads "detecting" until Reload sets its state and SyncWidths
        /// sets its real width.
        /// </summary>
        public EnvRow(EnvPage.Task t, MainForm owner)
        {
            T = t;
            Height = 66;
            Width = 600;
            Radius = 9;
            Fill = Theme.Card;
            BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, 6);

            name = Mk(t.Name, Theme.H2, Theme.Text);
            name.Location = new Point(18, 11);
            desc = Mk(t.Desc, Theme.Small, Theme.Muted);
            desc.AutoSize = false;
            desc.Height = 17;
            desc.AutoEllipsis = true;
            desc.Location = new Point(18, 36);

            state = Mk("检测中…", Theme.Small, Theme.Muted);
            state.AutoSize = true;

            act = Ui.FlatButton(t.IsCommand ? "执行" : "安装", null, null);
            act.Width = 84;
            act.Height = 32;
            act.Location = new Point(Width - 102, 17);
            // The right anchor and LayoutRow's recalculation both keep the button 102 pixels from
            // the right edge.
            act.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            act.Click += delegate(object s, EventArgs e) { if (ActionClicked != null) ActionClicked(this, EventArgs.Empty); };

            Controls.Add(name);
            Controls.Add(desc);
            Controls.Add(state);
            Controls.Add(act);
            // Every width change from SyncWidths lays out the row again.
            Resize += delegate { LayoutRow(); };
            LayoutRow();
        }

        private static Label Mk(string s, Font f, Color c)
        {
            return new Label { Text = s, Font = f, ForeColor = c, BackColor = Theme.Card, AutoSize = true };
        }

        private void LayoutRow()
        {
            act.Location = new Point(Width - 102, 17);
            // Example: a width of 790 puts the button at x 688; a state label 50 wide then sits at
            // 790 - 102 - 50 - 14 = 624.
            state.Location = new Point(Width - 102 - state.Width - 14, 23);
            // The description gets the width minus 218, with a floor of 40; 790 gives 572, and
            // longer text ends with an ellipsis.
            desc.Width = Math.Max(40, Width - 18 - 200);
        }

        public void SetState(string text, Color c)
        {
            state.Text = text;
            state.ForeColor = c;
            // The state label sizes itself to its text, so its position must be recomputed after
            // every text change.
            LayoutRow();
        }

        /// <summary>
        /// Restores the default caption, which replaces a "reinstall" label; after a run, an
        /// installed runtime shows "install" again.
        /// </summary>
        public void ResetButton()
        {
            act.Enabled = true;
            act.Text = T.IsCommand ? "执行" : "安装";
        }

        // 已装就改成「重装」，装完检测绿色，用户一眼看得到
        public void SetButton(string s) { act.Text = s; }

    }
}
