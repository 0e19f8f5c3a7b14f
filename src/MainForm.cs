/*
 * Hosts the tool's main window and its overview page. MainForm docks a navigation sidebar, a
 * content area and a status bar, creates all eight pages once, and switches between them by
 * toggling visibility, then activates the chosen page through its ActivatePage method. Pages
 * report results through SetStatus, which shows a message that reverts to the idle text after six
 * seconds. OverviewPage fills a 3×3 grid of info cards on a two-second timer and runs the heavier
 * queries less often. Its buttons call the form's one-click methods, which apply or restore every
 * recommended Tweak on a background task and then resync the tweak page on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SwiftTune
{
    // ================= 主窗体：侧边导航 + 内容区 =================
    class MainForm : Form
    {
        /// <summary>
        /// Titles and Subs are parallel arrays indexed by page number, and their order must match
        /// the order of pages.Add in BuildUi (0 = OverviewPage … 7 = CleanPage). Titles.Length also
        /// sets how many nav buttons are created.
        /// </summary>
        static readonly string[] Titles = { "系统概览", "电源计划", "启动项管理", "优化开关", "驱动下载", "常用软件", "环境修复", "垃圾清理" };
        /// <summary>
        /// Subs[3] is never displayed as written, because Switch rebuilds the tweak page subtitle
        /// from the live Tweak.All.Count.
        /// </summary>
        static readonly string[] Subs = {
            "硬件与系统状态总览，一键应用常用优化",
            "实时读取全部电源方案，切换与微调处理器、磁盘、PCIe 节能",
            "禁用不必要的开机自启与常驻启动项，随时可恢复",
            "按需开关 29 项系统优化项，每一项都可随时还原",
            "识别显卡、主板、网卡品牌，一键跳到厂商官网驱动页",
            "常用软件一键去官网下载，已装的直接看版本",
            "补齐 VC++ / .NET / DirectX 运行库，修复系统组件与系统文件",
            "扫描并清理临时文件、更新缓存、着色器缓存等占用空间"
        };

        Panel sidebar, host, statusBar;
        Panel pageHost;            // 页面只创建这一个容器，切换只改 Visible
        Label lblTitle, lblSub, lblStatus, lblAdmin;
        Timer statusTimer;
        List<NavButton> navs = new List<NavButton>();
        List<UserControl> pages = new List<UserControl>();
        /// <summary>
        /// Stays -1 until the first Switch, so ActivateCurrent's range check skips activation
        /// before any page has been chosen.
        /// </summary>
        int currentPage = -1;

        public OverviewPage Overview; public PowerPage Power; public StartupPage Startup;
        public TweakPage Tweaks; public DriverPage Drivers; public SoftPage Softs; public EnvPage Env; public CleanPage Clean;

        /// <summary>
        /// startPage must be between 0 and 7, because Switch indexes Titles and pages with it
        /// directly and any other value throws.
        /// </summary>
        public MainForm(int startPage)
        {
            Text = "SwiftTune 迅调 · Windows 优化工具";
            Size = new Size(1140, 760); MinimumSize = new Size(1000, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Body; DoubleBuffered = true;
            BuildUi();
            BuildStatus();
            // The handle does not exist yet at this point, so Switch skips its deferred
            // activation. OnShown activates the start page instead.
            Switch(startPage);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui.DarkTitleBar(Handle);   // 标题栏深色
        }

        void BuildUi()
        {
            // ---- 右侧内容区 ----
            host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(26, 18, 26, 8) };
            lblTitle = new Label { Text = Titles[0], Font = Theme.H1, ForeColor = Theme.Text, BackColor = Theme.Bg, AutoSize = true, Location = new Point(26, 16) };
            lblSub = new Label { Text = Subs[0], Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Bg, AutoSize = true, Location = new Point(27, 48) };
            pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 54, 0, 0) };
            // pageHost fills the whole host, and its top padding of 54 leaves room for the title
            // labels. BringToFront draws those labels above pageHost instead of behind it.
            host.Controls.Add(pageHost); host.Controls.Add(lblTitle); host.Controls.Add(lblSub);
            lblTitle.BringToFront(); lblSub.BringToFront();
            // Docking is laid out in reverse order of addition. statusBar is added last, so it
            // takes the full-width bottom strip. sidebar then takes the left edge of what remains,
            // and host fills the rest.
            Controls.Add(host);

            // ---- 侧边导航 ----
            sidebar = new Panel { Dock = DockStyle.Left, Width = 196, BackColor = Theme.Side, Padding = new Padding(0, 0, 0, 0) };
            // Logo
            Panel logo = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Side };
            Label lgName = new Label { Text = "SwiftTune", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Side, AutoSize = true, Location = new Point(22, 26) };
            Label lgSub = new Label { Text = "迅调 · 系统优化", Font = Theme.Small, ForeColor = Theme.Accent, BackColor = Theme.Side, AutoSize = true, Location = new Point(24, 58) };
            logo.Controls.Add(lgName); logo.Controls.Add(lgSub);

            FlowLayoutPanel navList = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Side, Padding = new Padding(0, 0, 0, 0), Height = 416 };
            for (int i = 0; i < Titles.Length; i++)
            {
                NavButton nb = new NavButton(Titles[i]);
                // idx is a fresh copy for each pass. Capturing i directly would make every button
                // switch to the value i holds after the loop ends (8).
                nb.Width = 180; int idx = i;
                nb.Click += (s, e) => Switch(idx);
                nb.Margin = new Padding(8, 3, 8, 3);
                navs.Add(nb); navList.Controls.Add(nb);
            }

            lblAdmin = new Label { Text = "", Font = Theme.Small, ForeColor = Theme.Orange, BackColor = Theme.Side, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(22, 0, 0, 12) };
            // If the identity or role query throws, the label falls back to reporting a
            // non-elevated run.
            bool admin = false; try { admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }
            lblAdmin.Text = admin ? "● 管理员权限" : "○ 未提权运行";
            lblAdmin.ForeColor = admin ? Theme.Green : Theme.Orange;
            Label lgVer = new Label { Text = "v2.6  ·  " + (Sys.IsWin11 ? "Win11 模式" : "Win10 模式"), Font = Theme.Small, ForeColor = Color.FromArgb(88, 96, 110), BackColor = Theme.Side, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(22, 0, 0, 8) };

            // The reverse-order docking applies here too. lgVer lands at the very bottom with
            // lblAdmin above it, and at the top the logo sits above navList.
            sidebar.Controls.Add(navList); sidebar.Controls.Add(logo); sidebar.Controls.Add(lblAdmin); sidebar.Controls.Add(lgVer);
            Controls.Add(sidebar);

            // ---- 创建所有页面（只创建一次，切换时只改 Visible，不再重建/释放） ----
            Overview = new OverviewPage(this);
            Power = new PowerPage(this);
            Startup = new StartupPage(this);
            Tweaks = new TweakPage(this);
            Drivers = new DriverPage(this);
            Softs = new SoftPage(this);
            Env = new EnvPage(this);
            Clean = new CleanPage(this);
            pages.Add(Overview); pages.Add(Power); pages.Add(Startup); pages.Add(Tweaks); pages.Add(Drivers); pages.Add(Softs); pages.Add(Env); pages.Add(Clean);
            // Every page starts hidden inside pageHost. Only Switch makes one visible, and pages
            // are never disposed while switching.
            foreach (var p in pages) { p.Dock = DockStyle.Fill; p.Visible = false; pageHost.Controls.Add(p); }
        }

        void BuildStatus()
        {
            statusBar = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Theme.Side };
            lblStatus = new Label { Text = "就绪", Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Side, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(24, 0, 0, 0) };
            statusBar.Controls.Add(lblStatus);
            Controls.Add(statusBar);
            // The timer only clears messages. SetStatus starts it, and its first tick stops it, so
            // it never repeats on its own.
            statusTimer = new Timer { Interval = 6000 };
            statusTimer.Tick += (s, e) => { statusTimer.Stop(); lblStatus.ForeColor = Theme.Muted; lblStatus.Text = "就绪"; };
        }

        public void SetStatus(string text)    // 页面用这个显示操作反馈
        {
            lblStatus.Text = "  " + text;
            lblStatus.ForeColor = Theme.Text;
            // Stopping and then starting restarts the six-second countdown. A message posted four
            // seconds after an earlier one therefore stays a full six seconds, instead of being
            // cleared two seconds later.
            statusTimer.Stop(); statusTimer.Start();
        }

        void Switch(int idx)
        {
            for (int i = 0; i < navs.Count; i++) navs[i].Selected = (i == idx);
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = (i == idx);
                if (i == idx) pages[i].BringToFront();
            }
            lblTitle.Text = Titles[idx];
            // The tweak page subtitle is formatted at each switch, so its count follows Tweak.All.
            // For example, 29 entries give the same text as the static Subs entry.
            lblSub.Text = (pages[idx] is TweakPage) ? string.Format("按需开关 {0} 项系统优化项，每一项都可随时还原", Tweak.All.Count) : Subs[idx];
            // Repaints every nav button so the one that lost selection and the one that gained it
            // both redraw their highlight.
            foreach (NavButton nb in navs) nb.Invalidate();
            currentPage = idx;
            if (IsHandleCreated)
            {
                // Activation is posted to the message queue instead of run inline. The click
                // finishes and the newly visible page is laid out before ActivatePage runs its
                // queries. An exception from BeginInvoke is swallowed, so the page still shows
                // without activation.
                try { BeginInvoke(new MethodInvoker(ActivateCurrent)); } catch { }
            }
        }

        // 激活当前页面；页面激活失败不影响其他功能
        void ActivateCurrent()
        {
            // Guards the first call from OnShown and any activation queued before a valid page
            // exists.
            if (currentPage < 0 || currentPage >= pages.Count) return;
            UserControl active = pages[currentPage];
            try
            {
                if (active is OverviewPage) ((OverviewPage)active).ActivatePage();
                else if (active is PowerPage) ((PowerPage)active).ActivatePage();
                else if (active is StartupPage) ((StartupPage)active).ActivatePage();
                else if (active is TweakPage) ((TweakPage)active).ActivatePage();
                else if (active is CleanPage) ((CleanPage)active).ActivatePage();
                else if (active is DriverPage) ((DriverPage)active).ActivatePage();
                else if (active is SoftPage) ((SoftPage)active).ActivatePage();
                else if (active is EnvPage) ((EnvPage)active).ActivatePage();
            }
            catch { }

            // With the --scrollend command-line argument, once the page is active a one-shot 600
            // ms timer scrolls its scroll areas to the end.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--scrollend") >= 0)
            {
                Timer t = new Timer(); t.Interval = 600;
                // pages[currentPage] is read when the timer fires, not when it was set. If the
                // user switches pages within 600 ms, the newer page is the one scrolled.
                t.Tick += (s, e) => { t.Stop(); ScrollEnd(pages[currentPage]); };
                t.Start();
            }
        }

        /// <summary>
        /// Depth-first search: it stops descending at the first ScrollBox on each branch but keeps
        /// visiting siblings, so every ScrollBox not nested inside another is scrolled.
        /// </summary>
        void ScrollEnd(Control root)
        {
            if (root is ScrollBox) { ((ScrollBox)root).ScrollToEnd(); return; }
            foreach (Control c in root.Controls) ScrollEnd(c);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs the start page's activation, which Switch had to skip in the constructor
            // because no handle existed then.
            ActivateCurrent();
        }

        // ================= 一键优化 / 还原 / 清理 =================
        public void OneClickOptimize()
        {
            // n is counted before the confirmation so the prompt and the final status message
            // report the same number of recommended items.
            int n = 0; foreach (Tweak t in Tweak.All) if (t.Recommended) n++;
            if (MessageBox.Show("应用全部 " + n + " 个推荐优化项？\n\n包括：关闭遥测与后台录制、关闭鼠标加速、释放 QoS 带宽、关闭隐私上报等。\n电源方案不会被修改。", "一键优化", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Cursor = Cursors.WaitCursor;
            // The Set calls run on a thread-pool task so the window stays responsive. Each Set has
            // its own try/catch, so one failing tweak does not stop the rest.
            Task.Factory.StartNew(() =>
            {
                foreach (Tweak t in Tweak.All)
                    if (t.Recommended) { try { t.Set(true); } catch { } }
                return true;
            }).ContinueWith(prev =>
            {
                Cursor = Cursors.Default;
                // The tweak page's controls are refreshed through SyncAll after the background
                // changes finish.
                Tweaks.SyncAll();
                SetStatus("一键优化完成，共应用 " + n + " 项。部分项目需重启或重启网卡后生效。");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void OneClickRestore()
        {
            if (MessageBox.Show("把「推荐项」全部还原为 Windows 默认状态？\n\n这会把之前关闭的服务、隐私项重新打开。", "恢复默认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Cursor = Cursors.WaitCursor;
            Task.Factory.StartNew(() =>
            {
                // Mirrors OneClickOptimize, but calls Set(false) on the same recommended subset.
                // Non-recommended tweaks are left as they are.
                foreach (Tweak t in Tweak.All) if (t.Recommended) { try { t.Set(false); } catch { } }
                return true;
            }).ContinueWith(prev => { Cursor = Cursors.Default; Tweaks.SyncAll(); SetStatus("已把推荐项还原为系统默认状态"); },
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs synchronously on the UI thread and deletes only the files directly inside each
        /// folder; subfolders are not visited.
        /// </summary>
        public void CleanTempFast()
        {
            long freed = 0; int skipped = 0;
            string[] dirs = { Path.GetTempPath(), @"C:\Windows\Temp" };
            foreach (string d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d))
                {
                    // The length is read before deleting, and freed only grows after Delete
                    // succeeds. A locked file adds nothing to freed and is counted in skipped
                    // instead.
                    try { long len = new FileInfo(f).Length; File.Delete(f); freed += len; } catch { skipped++; }
                }
            }
            SetStatus("临时文件清理完成，释放 " + Sys.Fmt(freed) + (skipped > 0 ? "，跳过 " + skipped + " 个占用中的文件" : ""));
        }
    }

    // ================= 概览页 =================
    class OverviewPage : UserControl
    {
        System.Windows.Forms.Timer timer;
        MainForm owner;
        /// <summary>
        /// vals and subs hold each card's value and detail labels, indexed the same way as titles:
        /// card i sits at column i % 3 and row i / 3.
        /// </summary>
        Label[] vals = new Label[9];
        Label[] subs = new Label[9];
        string[] titles = { "处理器", "内存", "显卡", "系统版本", "系统盘 C:", "开机时长", "当前电源方案", "已启用优化项", "内存条" };

        public OverviewPage(MainForm o)
        {
            owner = o; BackColor = Theme.Bg;

            // 3×3 卡片网格
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 344, ColumnCount = 3, RowCount = 3, BackColor = Theme.Bg };
            for (int c = 0; c < 3; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            for (int r = 0; r < 3; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            for (int i = 0; i < titles.Length; i++)
            {
                // Inner edges get a 7 px gap, and the outer edges of the grid get none. For
                // example, card 0 gets (0,0,7,0), card 4 in the middle gets (7,7,7,0), and card 8
                // gets (7,7,0,0).
                Card c = new Card(); c.Dock = DockStyle.Fill; c.Margin = new Padding(i % 3 == 0 ? 0 : 7, i < 3 ? 0 : 7, i % 3 == 2 ? 0 : 7, 0);
                Label t = new Label { Text = titles[i], Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = true, Location = new Point(18, 15) };
                Label v = new Label { Text = "--", Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Card, AutoSize = false, Height = 26, Location = new Point(18, 39),
                    AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                Label s = new Label { Text = "", Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = false, Height = 18, Location = new Point(18, 68),
                    AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                c.Controls.Add(t); c.Controls.Add(v); c.Controls.Add(s);
                // 卡片变宽时自动收缩文字字号，避免被裁断
                c.Resize += (o2, e2) => { v.Width = c.Width - 36; s.Width = c.Width - 36; v.Font = Theme.H2; Ui.Fit(v, 9.5f); s.Font = Theme.Small; Ui.Fit(s, 7.5f); };
                vals[i] = v; subs[i] = s;
                grid.Controls.Add(c, i % 3, i / 3);
            }

            StackPanel stack = new StackPanel { Dock = DockStyle.Fill }; Controls.Add(stack);
            stack.AddRow(grid, 344);

            // 一键操作卡
            Card act = new Card { Dock = DockStyle.Top, Height = 168, Padding = new Padding(20, 16, 20, 16), Margin = new Padding(0, 12, 0, 0) };
            Label at = new Label { Text = "一键操作", Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Card, AutoSize = true, Location = new Point(20, 16) };
            Label ad = new Label { Text = "「一键优化」= 应用全部标记为推荐的开关项（遥测、后台录制、鼠标加速、QoS、隐私项等），不会改动你的电源方案。", Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = false, Height = 20, Location = new Point(20, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            FlowLayoutPanel bar = new FlowLayoutPanel { BackColor = Theme.Card, Location = new Point(18, 78), Height = 46, Width = 700, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, WrapContents = false };
            Button b1 = Ui.FlatButton("一键优化", Theme.Accent, Color.White); b1.Width = 120; b1.Font = Theme.H2;
            Button b2 = Ui.FlatButton("恢复默认"); b2.Width = 108;
            Button b3 = Ui.FlatButton("清理临时文件"); b3.Width = 120;
            Button b4 = Ui.FlatButton("刷新信息"); b4.Width = 100;
            bar.Controls.Add(b1); bar.Controls.Add(b2); bar.Controls.Add(b3); bar.Controls.Add(b4);
            Label warn = new Label { Text = "提示：涉及系统服务与 GPU 调度的改动建议先在「电源计划→创建还原点」前手动备份，或至少记录当前状态。", Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = false, Height = 18, Location = new Point(20, 132), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            act.Controls.Add(at); act.Controls.Add(ad); act.Controls.Add(bar); act.Controls.Add(warn);
            act.Resize += (o2, e2) => { ad.Width = act.Width - 40; warn.Width = act.Width - 40; bar.Width = act.Width - 40; };
            Controls.Add(stack);
            stack.AddRow(act, 180);

            b1.Click += (s, e) => owner.OneClickOptimize();
            b2.Click += (s, e) => owner.OneClickRestore();
            b3.Click += (s, e) => owner.CleanTempFast();
            b4.Click += (s, e) => RefreshInfo();

            // The two-second timer is started in the constructor. Before the handle exists, the
            // early return in RefreshInfo turns each tick into a no-op.
            timer = new Timer { Interval = 2000 }; timer.Tick += (s, e) => RefreshInfo(); timer.Start();
        }

        public override string ToString() { return "概览"; }

        public void RefreshInfo()
        {
            if (!IsHandleCreated) return;   // 还没显示出来，不查询
            vals[0].Text = Sys.CpuName(); subs[0].Text = Environment.ProcessorCount + " 线程";
            double used; ulong total, free;
            Sys.Mem(out used, out total, out free);
            // Byte counts are divided by 1073741824 (2^30). For example, 17179869184 total bytes
            // shows as "16.0 GB".
            vals[1].Text = (total / 1073741824.0).ToString("0.0") + " GB"; subs[1].Text = "已用 " + used.ToString("0") + "%   ·   可用 " + (free / 1073741824.0).ToString("0.0") + " GB";
            vals[2].Text = Sys.GpuName(); subs[2].Text = "显示适配器";
            vals[3].Text = Sys.OsName(); subs[3].Text = "Build " + Sys.OsBuild() + "  ·  " + Environment.MachineName;
            try
            {
                // Any failure building or reading the C: drive info falls back to the read-failure
                // text and an empty detail line.
                DriveInfo di = new DriveInfo("C");
                vals[4].Text = (di.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GB 可用";
                subs[4].Text = "总容量 " + (di.TotalSize / 1073741824.0).ToString("0") + " GB";
            }
            catch { vals[4].Text = "读取失败"; subs[4].Text = ""; }
            // Environment.TickCount is a signed millisecond count that turns negative after about
            // 24.9 days. Casting to uint keeps the uptime correct until about 49.7 days, when the
            // counter wraps back to zero.
            TimeSpan up = TimeSpan.FromMilliseconds((uint)Environment.TickCount); // 毫秒开机时间
            // TotalHours is truncated and Minutes is the remainder within the hour. For example,
            // 9,000,000 ms gives 2 hours 30 minutes.
            vals[5].Text = ((int)up.TotalHours).ToString("0") + " 小时 " + up.Minutes + " 分";
            subs[5].Text = "建议每 3~5 天重启一次";
            tick++;
            // 重型查询降频执行（WMI 查内存条、注册表枚举全部开关），其余 2 秒刷新只刷新占用与开机时间
            if (tick == 1 || tick % 6 == 0)
            {
                vals[6].Text = Sys.ActivePowerPlan(); subs[6].Text = "在「电源计划」页可切换";
                // A tweak whose Get throws is counted as off, so one failing probe does not blank
                // the whole card.
                int count = 0; foreach (Tweak t in Tweak.All) { try { if (t.Get()) count++; } catch { } }
                vals[7].Text = count + " / " + Tweak.All.Count + " 项"; subs[7].Text = "推荐 " + RecommendedCount() + " 项可开启";
                vals[8].Text = Sys.RamInfo(); subs[8].Text = "物理内存模块";
            }
            // 卡片宽度变化也要重算字号，避免被裁断
            for (int i = 0; i < vals.Length; i++)
                if (vals[i] != null) { vals[i].Font = Theme.H2; Ui.Fit(vals[i], 9.5f); subs[i].Font = Theme.Small; Ui.Fit(subs[i], 7.5f); }
        }

        /// <summary>
        /// Counts RefreshInfo calls to throttle the heavy block. It is shared by timer ticks, the
        /// refresh button and ActivatePage.
        /// </summary>
        int tick;

        /// <summary>
        /// Setting tick to 5 makes the next increment reach 6, so activating the page always runs
        /// the heavy block immediately.
        /// </summary>
        public void ActivatePage() { tick = 5; RefreshInfo(); }

        static int RecommendedCount() { int n = 0; foreach (Tweak t in Tweak.All) if (t.Recommended) n++; return n; }
    }
}
