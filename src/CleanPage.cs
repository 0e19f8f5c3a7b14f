/*
 * Lists a fixed set of cache folders as checkable cards and measures each folder's byte and file
 * total on a background task. It then shows the results on the UI thread and deletes the contents
 * of the checked folders after the user confirms. The constructor builds the toolbar and calls Add
 * once per category, and each Item keeps its paths and the labels that Scan and Clean update. Scan
 * runs again after every clean and recycle-bin clear, and whenever the page becomes visible.
 * Toolbar actions for DNS, Explorer and the recycle bin go through Sys.Run and report to the owner
 * form's status text.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SwiftTune
{
    internal class CleanPage : UserControl
    {
        /// <summary>
        /// Bytes and Files are written by the scan worker and read only in the continuation, which
        /// runs after the worker has finished.
        /// </summary>
        class Item { public string Name, Desc; public string[] Paths; public CheckBox Box; public Label Size; public long Bytes; public int Files; }
        MainForm owner;
        FlowLayoutPanel flow;
        ScrollBox scroll;
        Label total;
        List<Item> items = new List<Item>();
        /// <summary>
        /// Set while a scan is running, so a second Scan call returns at once instead of starting
        /// an overlapping task over the same Items.
        /// </summary>
        bool analyzing;

        public CleanPage(MainForm o) {
            owner = o;
            BackColor = Theme.Bg;
            var outer = new StackPanel();
            outer.Dock = DockStyle.Fill;
            Controls.Add(outer);

            var bar = new Panel();
            bar.Dock = DockStyle.Top; bar.Height = 52; bar.BackColor = Theme.Bg;
            var bScan = Ui.FlatButton("扫描", Theme.Accent, Color.White); bScan.Width = 84; bScan.Location = new Point(0, 5);
            var bClean = Ui.FlatButton("清理选中", Theme.Green, Color.White); bClean.Width = 100; bClean.Location = new Point(92, 5);
            var bDns = Ui.FlatButton("刷新 DNS", null, null); bDns.Width = 92; bDns.Location = new Point(200, 5);
            var bIcon = Ui.FlatButton("重建图标缓存", null, null); bIcon.Width = 112; bIcon.Location = new Point(300, 5);
            var bRb = Ui.FlatButton("清空回收站", null, null); bRb.Width = 100; bRb.Location = new Point(420, 5);
            total = new Label(); total.Text = "尚未扫描"; total.Font = Theme.Small; total.ForeColor = Theme.Muted; total.BackColor = Theme.Bg; total.AutoSize = true;
            total.Location = new Point(534, 16);
            bar.Controls.Add(bScan); bar.Controls.Add(bClean); bar.Controls.Add(bDns); bar.Controls.Add(bIcon); bar.Controls.Add(bRb); bar.Controls.Add(total);
            outer.AddRow(bar, 52);

            scroll = new ScrollBox(); scroll.Dock = DockStyle.Fill; outer.AddRow(scroll, -1);
            flow = scroll.Flow;
            Add("用户临时文件", "%TEMP% 下的临时文件", new string[] { Path.GetTempPath() });
            Add("系统临时文件", "C:\\Windows\\Temp", new string[] { @"C:\Windows\Temp" });
            Add("Windows 更新缓存", "已下载的更新安装包残留", new string[] { @"C:\Windows\SoftwareDistribution\Download" });
            Add("缩略图与图标缓存", "资源管理器缓存，删除后首次浏览会稍慢", new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Explorer") });
            Add("DirectX 着色器缓存", "游戏着色器缓存，删除后首次进入游戏需重新编译", new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache") });
            // Stretches every Card to the panel's inner width, minus 20, with a floor of 300; for
            // example, a client width of 800 with 10 px padding on each side gives cards 760 wide.
            flow.Resize += delegate { int w = flow.ClientSize.Width - flow.Padding.Horizontal - 20; if (w < 300) w = 300; foreach (Control c in flow.Controls) if (c is Card) c.Width = w; };

            bScan.Click += delegate { Scan(); };
            bClean.Click += delegate { Clean(); };
            bDns.Click += delegate { Sys.Run("ipconfig.exe", "/flushdns"); owner.SetStatus("DNS 缓存已刷新"); };
            bIcon.Click += delegate {
                // The 500 ms pause gives the killed Explorer process time to exit before a new one
                // is started.
                Sys.Run("taskkill.exe", "/f /im explorer.exe"); Thread.Sleep(500); Process.Start("explorer.exe");
                owner.SetStatus("资源管理器已重启，图标缓存已重建");
            };
            // Rescans afterwards so the size labels match the new disk state.
            bRb.Click += delegate { Sys.Run("cmd.exe", "/c rd /s /q %systemdrive%\\$Recycle.Bin"); owner.SetStatus("回收站已清空"); Scan(); };
        }
        void Add(string name, string desc, string[] paths) {
            var it = new Item { Name = name, Desc = desc, Paths = paths };
            var card = new Card(); card.Height = 62; card.Width = 700; card.Margin = new Padding(0, 0, 0, 8);
            var box = new CheckBox(); box.FlatStyle = FlatStyle.Flat; box.BackColor = Theme.Card; box.ForeColor = Theme.Text; box.Location = new Point(16, 20); box.Size = new Size(20, 20); box.Checked = true;
            var lbl = new Label(); lbl.Text = name; lbl.Font = Theme.H2; lbl.ForeColor = Theme.Text; lbl.BackColor = Theme.Card; lbl.AutoSize = true; lbl.Location = new Point(46, 10);
            var d = new Label(); d.Text = desc; d.Font = Theme.Small; d.ForeColor = Theme.Muted; d.BackColor = Theme.Card; d.AutoSize = false; d.Height = 18; d.Location = new Point(46, 33); d.AutoEllipsis = true;
            var sz = new Label(); sz.Text = "—"; sz.Font = Theme.Body; sz.ForeColor = Theme.Muted; sz.BackColor = Theme.Card; sz.AutoSize = false; sz.Width = 128; sz.Height = 24; sz.TextAlign = ContentAlignment.MiddleRight; sz.Location = new Point(0, 18);
            card.Controls.Add(box); card.Controls.Add(lbl); card.Controls.Add(d); card.Controls.Add(sz);
            // Keeps the size label pinned 18 px from the right edge and lets the description fill
            // the space left over; on a 700-wide card the label sits at x=554 and the description
            // is 472 wide.
            card.Resize += delegate { sz.Location = new Point(card.Width - sz.Width - 18, 18); d.Width = card.Width - sz.Width - 100; };
            it.Box = box; it.Size = sz; items.Add(it);
            flow.Controls.Add(card);
        }
        public override string ToString() { return "清理"; }
        public void ActivatePage() { Scan(); }

        public void Scan() {
            // Also returns before the control has a window handle, so visibility changes during
            // construction do not start a scan.
            if (analyzing || !IsHandleCreated) return;
            analyzing = true; total.Text = "扫描中…";
            foreach (var it in items) it.Size.Text = "…";
            Task.Factory.StartNew(delegate() {
                foreach (var it in items) {
                    long b = 0; int f = 0;
                    // Sums Sys.DirSize over every path, and the out parameter adds that path's
                    // file count.
                    foreach (string p in it.Paths) { int n; b += Sys.DirSize(p, out n); f += n; }
                    it.Bytes = b; it.Files = f;
                }
            }).ContinueWith(delegate(Task t) { analyzing = false;
                // The grand total adds every category, checked or not.
                long grand = 0; foreach (var it in items) { it.Size.Text = it.Files == 0 ? "空" : (Sys.Fmt(it.Bytes) + " / " + it.Files + " 个"); grand += it.Bytes; }
                total.Text = "可清理总计 " + Sys.Fmt(grand);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Clean() {
            List<Item> chosen = new List<Item>();
            foreach (var it in items) if (it.Box.Checked) chosen.Add(it);
            if (chosen.Count == 0) return;
            if (MessageBox.Show("清理 " + chosen.Count + " 项缓存文件？正在进行中的程序占用的文件会自动跳过。", "SwiftTune", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            long freed = 0; int skip = 0;
            // Runs on the UI thread, and folders that do not exist are skipped without counting.
            foreach (Item it in chosen) foreach (string p in it.Paths) if (Directory.Exists(p)) {
                // A file's length is added to freed only after its delete succeeds; any failure,
                // such as a file in use, increments skip.
                foreach (string f in Directory.GetFiles(p)) { try { long l = new FileInfo(f).Length; File.Delete(f); freed += l; } catch { skip++; } }
                // Each subdirectory is deleted recursively as a whole; its size is not added to
                // freed, and a failure counts as one skip.
                foreach (string d in Directory.GetDirectories(p)) { try { Directory.Delete(d, true); } catch { skip++; } }
            }
            owner.SetStatus("清理完成：释放 " + Sys.Fmt(freed) + (skip > 0 ? "，" + skip + " 个文件被占用已跳过" : ""));
            Scan();
        }
        /// <summary>
        /// Rescans each time the page becomes visible.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) ActivatePage(); }
    }
}
