/*
 * Detects hardware through WMI and lists each device with a brand and a driver-page address,
 * showing them as rows grouped under category labels. Reload calls Detect, which runs one WMI
 * query per category through Query and maps each name to a brand and address with the matching
 * vendor method. Reload then rebuilds the flow panel, and SyncWidths stretches every DriverRow to
 * the panel's width. Each DriverRow only opens its address in the shell and reports the result
 * through the owner's status line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace SwiftTune {
    // 驱动/硬件：识别硬件 + 跳转品牌官网。不下载不代装，只给跳转。
    internal class DriverPage : UserControl {
        MainForm owner;
        FlowLayoutPanel flow;
        ScrollBox scroll;
        Label info;
        Button redo;

        /// <summary>
        /// Builds a fixed header row (re-detect button plus count label), a scrolling list below
        /// it, and a tip docked at the bottom. The list stays empty until Reload runs.
        /// </summary>
        public DriverPage(MainForm o) {
            owner = o;
            BackColor = Theme.Bg;
            StackPanel sp = new StackPanel();
            sp.Dock = DockStyle.Fill;
            Controls.Add(sp);

            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 56;
            head.BackColor = Theme.Bg;
            redo = Ui.FlatButton("重新检测");
            redo.Width = 92;
            redo.Location = new Point(0, 6);
            info = new Label();
            info.Font = Theme.Small;
            info.ForeColor = Theme.Muted;
            info.BackColor = Theme.Bg;
            info.AutoSize = true;
            info.Location = new Point(104, 15);
            head.Controls.Add(redo); head.Controls.Add(info);
            sp.AddRow(head, 56);

            scroll = new ScrollBox();
            scroll.Dock = DockStyle.Fill;
            sp.AddRow(scroll, -1);
            flow = scroll.Flow;
            // Row widths are set by hand rather than by the flow panel, so every client-size
            // change re-stretches them.
            flow.ClientSizeChanged += delegate { SyncWidths(); };

            Label tip = new Label();
            tip.Text = "只识别硬件并跳转品牌官网，不下载、不代装驱动。装驱动请优先用显卡官网的正式版，别用「驱动大师」一类工具。";
            tip.Font = Theme.Small; tip.ForeColor = Theme.Muted;
            // Docked siblings are laid out before the Fill control takes what is left, so the tip
            // keeps its own strip under the list.
            tip.BackColor = Theme.Bg; tip.AutoSize = true; tip.Dock = DockStyle.Bottom;
            tip.Padding = new Padding(2, 6, 0, 2);
            Controls.Add(tip);

            redo.Click += delegate { Reload(); };
        }

        public override string ToString() { return "驱动"; }
        /// <summary>
        /// Hardware is detected again on every activation, not cached.
        /// </summary>
        public void ActivatePage() { Reload(); }

        public void Reload() {
            // Without a handle the page is not yet shown, so detection and layout are skipped; a
            // later activation or button click runs them.
            if (!IsHandleCreated) return;
            List<EntryData> list = Detect();
            // Layout is suspended while dozens of controls are removed and added, then resumed
            // once after the widths are synced.
            flow.SuspendLayout();
            Control[] old = new Control[flow.Controls.Count];
            flow.Controls.CopyTo(old, 0);
            // Clearing the collection only detaches the controls, so the copies taken just before
            // are disposed explicitly to release their handles.
            flow.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            info.Text = "检测到 " + list.Count + " 个可跳转的硬件";
            info.Location = new Point(104, 15);
            // A category label is inserted only when the category changes from the previous entry.
            // This works because Detect appends all entries of one category together, in a fixed
            // order.
            string lastCat = null;
            foreach (EntryData e in list) {
                if (e.Cat != lastCat) {
                    lastCat = e.Cat;
                    Label g = new Label();
                    g.Text = e.Cat; g.Font = Theme.Small; g.ForeColor = Theme.Muted;
                    g.BackColor = Theme.Bg; g.AutoSize = true;
                    g.Margin = new Padding(6, 14, 0, 7);
                    flow.Controls.Add(g);
                }
                flow.Controls.Add(new DriverRow(e, owner));
            }
            // An empty list also covers the case where every query failed, because Query swallows
            // WMI errors and returns no rows.
            if (list.Count == 0) {
                Label empty = new Label();
                empty.Text = "没能识别到硬件信息，可能是 WMI 服务异常。";
                empty.Font = Theme.Body; empty.ForeColor = Theme.Muted; empty.BackColor = Theme.Bg;
                empty.AutoSize = true; empty.Margin = new Padding(8, 24, 0, 0);
                flow.Controls.Add(empty);
            }
            SyncWidths();
            flow.ResumeLayout();
        }

        void SyncWidths() {
            // Example: a client width of 700 with 10 pixels of horizontal padding gives w = 690. A
            // DriverRow's margin has no horizontal part, so each row becomes 690 wide. Category
            // labels are not DriverRows and keep their auto size.
            int w = flow.ClientSize.Width - flow.Padding.Horizontal;
            if (w <= 0) return;
            foreach (Control c in flow.Controls) {
                DriverRow d = c as DriverRow;
                if (d != null) d.Width = w - d.Margin.Horizontal;
            }
        }

        // 检测
        public class EntryData { public string Cat, Device, Brand, Url; }

        /// <summary>
        /// Builds the list in a fixed category order: graphics, processor, board, network, sound.
        /// Blank names are skipped, and so are display and network adapters whose names contain the
        /// excluded words. Each kept name gets its brand and address from the vendor method for its
        /// category.
        /// </summary>
        static List<EntryData> Detect() {
            List<EntryData> list = new List<EntryData>();
            // GPU
            foreach (string n in Query("SELECT Name FROM Win32_VideoController")) {
                if (n.Length == 0) continue;
                if (n.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("虚拟", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Add(list, "显卡", n, GpuVendor(n));
            }
            // CPU
            foreach (string n in Query("SELECT Name FROM Win32_Processor")) {
                if (n.Length == 0) continue;
                Add(list, "处理器", n, CpuVendor(n));
            }
            // 主板（品牌）
            foreach (string raw in Query("SELECT Manufacturer,Product FROM Win32_BaseBoard")) {
                // Query returns board rows as manufacturer, a '|' separator, then product; an empty
                // manufacturer leaves the separator first. A row with no separator is taken whole
                // as the manufacturer.
                int sep = raw.IndexOf('|');
                string mk = sep >= 0 ? raw.Substring(0, sep) : raw;
                string pr = sep >= 0 ? raw.Substring(sep + 1) : "";
                string full = (mk + " " + pr).Trim();
                if (full.Length == 0) continue;
                // The brand is looked up on manufacturer plus product, so a brand word in either
                // part is matched.
                Add(list, "主板", full, BoardVendor(mk + " " + pr));
            }
            // 网卡
            foreach (string n in Query("SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE")) {
                if (n.Length == 0) continue;
                if (n.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("虚拟", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Add(list, "网卡", n, NicVendor(n));
            }
            // 声卡
            foreach (string n in Query("SELECT Name FROM Win32_SoundDevice")) {
                if (n.Length == 0) continue;
                Add(list, "声卡", n, AudioVendor(n));
            }
            return list;
        }
        // 查询里带 Product 时取 Manufacturer + Product，返回 "品牌|型号"；否则取 Name
        static IEnumerable<string> Query(string wql) {
            List<string> r = new List<string>();
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(wql))
                using (ManagementObjectCollection col = s.Get()) {
                    bool prod = wql.IndexOf("Product", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (ManagementObject o in col) {
                        if (prod) {
                            string mk = Convert.ToString(o["Manufacturer"]);
                            string pr = Convert.ToString(o["Product"]);
                            r.Add(mk + "|" + pr);
                        } else r.Add(Convert.ToString(o["Name"]));
                    }
                }
            } catch { }
            return r;
        }

        /// <summary>
        /// brandUrl must have the brand at index 0 and the address at index 1, which is the shape
        /// Hit and Search both produce.
        /// </summary>
        static void Add(List<EntryData> list, string cat, string device, string[] brandUrl) {
            list.Add(new EntryData { Cat = cat, Device = device, Brand = brandUrl[0], Url = brandUrl[1] });
        }
        static string[] Hit(string brand, string url) { return new string[] { brand, url }; }
        /// <summary>
        /// Used when no known brand matches. The search phrase is a category phrase plus fixed
        /// words, not the device name, and it is escaped for the query string. For example,
        /// Search("显卡 驱动") searches for "显卡 驱动 官方 驱动 下载".
        /// </summary>
        static string[] Search(string what) {
            return new string[] { "未识别品牌", "https://cn.bing.com/search?q=" + Uri.EscapeDataString(what + " 官方 驱动 下载") };
        }
        // GPU：NVIDIA / AMD / Intel
        static string[] GpuVendor(string n) {
            // Matching is on the lowercased name, and the first matching test wins. For example,
            // "AMD Radeon RX 6600" fails the NVIDIA words and matches "amd", so it maps to AMD.
            string s = n.ToLower();
            if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("quadro") || s.Contains("rtx") || s.Contains("gtx"))
                return Hit("NVIDIA", "https://www.nvidia.cn/Download/index.aspx");
            if (s.Contains("amd") || s.Contains("radeon") || s.Contains("ati "))
                return Hit("AMD", "https://www.amd.com/zh-cn/support/download/drivers.html");
            if (s.Contains("intel") || s.Contains("arc") || s.Contains("iris") || s.Contains("uhd"))
                return Hit("Intel", "https://www.intel.cn/content/www/cn/zh/download-center/home.html");
            return Search("显卡 驱动");
        }
        // CPU：本身多用芯片组/集显驱动，官网入口以 AMD、Intel 为主
        static string[] CpuVendor(string n) {
            string s = n.ToLower();
            if (s.Contains("amd")) return Hit("AMD", "https://www.amd.com/zh-cn/support/download/drivers.html");
            if (s.Contains("intel")) return Hit("Intel", "https://www.intel.cn/content/www/cn/zh/download-center/home.html");
            return Search("处理器 芯片组 驱动");
        }
        // 主板品牌识别（Manufacturer 优先，也兼容 Product 里带品牌的情况）
        static string[] BoardVendor(string n) {
            // Brands are tested in the listed order against the lowercased text. A name containing
            // words of two brands goes to whichever brand is tested first.
            string s = n.ToLower();
            if (s.Contains("asus") || s.Contains("asustek")) return Hit("华硕 ASUS", "https://www.asus.com.cn/support/");
            if (s.Contains("micro-star") || s.Contains("msi")) return Hit("微星 MSI", "https://www.msi.cn/support");
            if (s.Contains("gigabyte") || s.Contains("技嘉")) return Hit("技嘉 GIGABYTE", "https://www.gigabyte.cn/Support");
            if (s.Contains("asrock") || s.Contains("as rock")) return Hit("华擎 ASRock", "https://www.asrock.com/support/index.cn.asp");
            if (s.Contains("biostar") || s.Contains("映泰")) return Hit("映泰 BIOSTAR", "https://www.biostar.com.tw/app/en/support/index.php");
            if (s.Contains("colorful") || s.Contains("七彩虹")) return Hit("七彩虹", "https://www.colorful.cn/");
            if (s.Contains("maxsun") || s.Contains("铭瑄")) return Hit("铭瑄", "https://www.maxsun.com.cn/");
            if (s.Contains("onda") || s.Contains("昂达")) return Hit("昂达", "http://www.onda.cn/");
            return Search("主板 驱动");
        }
        // 网卡：Realtek / Intel / Broadcom / Qualcomm
        static string[] NicVendor(string n) {
            // The same first-match rule applies. The Marvell and Aquantia entries carry a brand
            // name but point to a search page rather than a vendor site.
            string s = n.ToLower();
            if (s.Contains("realtek")) return Hit("Realtek", "https://www.realtek.com/Download/List?cate_id=584");
            if (s.Contains("intel")) return Hit("Intel", "https://www.intel.cn/content/www/cn/zh/download-center/home.html");
            if (s.Contains("broadcom")) return Hit("Broadcom", "https://www.broadcom.com/support/download-search");
            if (s.Contains("qualcomm") || s.Contains("atheros")) return Hit("Qualcomm Atheros", "https://www.qualcomm.com/support");
            if (s.Contains("mediatek")) return Hit("MediaTek", "https://www.mediatek.cn/");
            if (s.Contains("marvell")) return Hit("Marvell", "https://cn.bing.com/search?q=Marvell+官方+驱动+下载");
            if (s.Contains("aquantia")) return Hit("Aquantia", "https://cn.bing.com/search?q=Aquantia+官方+驱动+下载");
            return Search("网卡 驱动");
        }
        // 声卡：Realtek 最常见；NVIDIA HDMI 单独走 NVIDIA
        static string[] AudioVendor(string n) {
            // Realtek is tested before NVIDIA, so a name containing both maps to Realtek. For
            // example, "NVIDIA High Definition Audio" fails the Realtek test and maps to NVIDIA.
            string s = n.ToLower();
            if (s.Contains("realtek")) return Hit("Realtek", "https://www.realtek.com/Download/List?cate_id=593");
            if (s.Contains("nvidia")) return Hit("NVIDIA", "https://www.nvidia.cn/Download/index.aspx");
            if (s.Contains("amd")) return Hit("AMD", "https://www.amd.com/zh-cn/support/download/drivers.html");
            if (s.Contains("creative")) return Hit("Creative", "https://cn.creative.com/support/");
            if (s.Contains("via")) return Hit("VIA", "https://www.via.com.tw/");
            return Search("声卡 驱动");
        }
    }

    // 一条驱动记录：显示硬件和品牌，按钮打开官网
    internal class DriverRow : Card {
        /// <summary>
        /// The entry a row was built from; the row reads its Device, Brand and Url once, in the
        /// constructor.
        /// </summary>
        public DriverPage.EntryData E;
        Label name, sub;
        Button go;
        bool hover;

        public DriverRow(DriverPage.EntryData e, MainForm owner) {
            E = e;
            // The initial width of 600 is only a starting size; DriverPage.SyncWidths replaces it
            // once the row is in the list.
            Height = 58; Width = 600; Radius = 9; Fill = Theme.Card;
            BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, 6);
            name = L(e.Device, Theme.H2, Theme.Text);
            name.Location = new Point(18, 9);
            sub = L(e.Brand + "  ·  点右侧按钮打开官网驱动页", Theme.Small, Theme.Muted);
            sub.AutoSize = false; sub.Height = 17; sub.AutoEllipsis = true;
            sub.Location = new Point(18, 32);
            go = Ui.FlatButton("官网驱动");
            go.Width = 96; go.Height = 32;
            go.Location = new Point(Width - 114, 13);
            go.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            // The address is copied into a local so the click handler keeps the value captured at
            // construction.
            string url = e.Url;
            go.Click += delegate {
                // Process.Start hands the address to the shell, which opens it with the default
                // browser. Success and failure are both reported through the owner's status line,
                // so a bad address shows a message instead of throwing.
                try { Process.Start(url); owner.SetStatus("已打开：" + url); }
                catch (Exception ex) { owner.SetStatus("打不开链接：" + ex.Message); }
            };
            Controls.Add(name); Controls.Add(sub); Controls.Add(go);
            Resize += delegate { LayoutRow(); };
            // Called once here so the button and subtitle are placed for the initial width before
            // any Resize event fires.
            LayoutRow();
        }
        static Label L(string t, Font f, Color c) {
            return new Label { Text = t, Font = f, ForeColor = c, BackColor = Theme.Card, AutoSize = true };
        }
        void LayoutRow() {
            // Example: at width 600 the button starts at x = 486 and, being 96 wide, ends at 582,
            // leaving an 18-pixel right gap. The subtitle becomes 600 - 148 = 452 wide, ending
            // before the button. Below width 188 the subtitle is held at its 40-pixel minimum.
            go.Location = new Point(Width - 114, 13);
            sub.Width = Math.Max(40, Width - 18 - 130);
        }
    }
}
