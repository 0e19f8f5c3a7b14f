/*
 * Shows a searchable, grouped catalog of programs and marks which ones this machine already has.
 * SoftPage holds a fixed list of entries from Build. Reload first runs Detect, which reads display
 * names and versions from the uninstall registry keys via Scan and sets each entry's Found and
 * Ver. It then calls Rebuild, which filters by the search keyword and recreates the group header
 * labels and SoftRow cards. SoftRow draws one entry, and its button hands the entry's URL to the
 * shell to open. The constructor builds the list but draws nothing, so rows appear only after
 * Reload or a search edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SwiftTune
{
    // 只给官网下载链接，不代下载、不代安装。认准官网、别从下载站「高速下载器」里装。
    class SoftPage : UserControl
    {
        /// <summary>
        /// Passed to every SoftRow so that a row's button can report success or failure through
        /// SetStatus.
        /// </summary>
        MainForm owner;
        /// <summary>
        /// The scroll box's inner panel; every header, card and empty-result label is added here.
        /// </summary>
        FlowLayoutPanel flow;
        ScrollBox scroll;
        Label info;
        TextBox search;
        /// <summary>
        /// Placeholder text laid over the search box, because a .NET Framework 4.5 TextBox has no
        /// built-in hint text.
        /// </summary>
        Label ph;
        /// <summary>
        /// The full catalog in display order. Detect changes its entries in place, and Rebuild only
        /// filters it.
        /// </summary>
        List<Entry> all;
        /// <summary>
        /// The trimmed, lower-cased search text; empty means show every entry.
        /// </summary>
        string keyword = "";

        public SoftPage(MainForm o)
        {
            owner = o;
            BackColor = Theme.Bg;

            StackPanel sp = new StackPanel();
            sp.Dock = DockStyle.Fill;
            Controls.Add(sp);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 56;
            top.BackColor = Theme.Bg;

            search = new TextBox();
            search.BorderStyle = BorderStyle.FixedSingle;
            search.BackColor = Theme.Card;
            search.ForeColor = Theme.Text;
            search.Font = Theme.Body;
            search.Location = new Point(0, 8);
            search.Width = 220;
            search.Height = 28;
            // Every edit rebuilds the whole list. The handler reads ph, which is assigned below,
            // but it only runs after the constructor has finished.
            search.TextChanged += delegate
            {
                keyword = search.Text.Trim().ToLower();
                ph.Visible = search.Text.Length == 0;
                Rebuild();
            };

            ph = new Label();
            ph.Text = "搜索软件名，如 微信 / OBS / 压缩";
            ph.Font = Theme.Small;
            ph.ForeColor = Theme.Muted;
            ph.BackColor = Theme.Card;
            ph.AutoSize = false;
            ph.TextAlign = ContentAlignment.MiddleLeft;
            // Inset 6 px from the left and 1 px from the top, and shrunk by 10 and 2, so the label
            // sits inside the box border without covering it.
            ph.Location = new Point(search.Left + 6, search.Top + 1);
            ph.Size = new Size(search.Width - 10, search.Height - 2);
            ph.Cursor = Cursors.IBeam;
            ph.Click += delegate { search.Focus(); };

            info = new Label();
            info.Font = Theme.Small;
            info.ForeColor = Theme.Muted;
            info.BackColor = Theme.Bg;
            info.AutoSize = true;
            info.Location = new Point(search.Right + 16, 14);

            top.Controls.Add(search);
            top.Controls.Add(ph);
            top.Controls.Add(info);
            // The text box was added first, so the placeholder is brought to the front to stay
            // visible above it.
            ph.BringToFront();
            sp.AddRow(top, 56);

            scroll = new ScrollBox();
            scroll.Dock = DockStyle.Fill;
            sp.AddRow(scroll, -1);
            flow = scroll.Flow;
            // Keeps card widths in step with the panel whenever its client area changes size.
            flow.ClientSizeChanged += delegate { SyncWidths(); };

            Label note = new Label();
            note.Text = "只打开官网下载页，不由本工具代下载、代安装。认准官网，别从下载站的「高速下载器」里装。";
            note.Font = Theme.Small;
            note.ForeColor = Theme.Muted;
            note.BackColor = Theme.Bg;
            note.AutoSize = true;
            note.Dock = DockStyle.Bottom;
            note.Padding = new Padding(2, 6, 0, 2);
            Controls.Add(note);

            // Only creates the entries. Found stays false and no rows exist until Reload runs.
            all = Build();
        }

        public override string ToString() { return "常用软件"; }

        // 点进菜单时刷新安装状态。
        public void ActivatePage() { Reload(); }

        // 从别的页面改动了软件后，先刷新安装状态再重画。
        public void Reload()
        {
            // Before the handle exists the page is not shown yet, and Rebuild's BeginInvoke needs
            // a handle, so nothing is done.
            if (!IsHandleCreated) return;
            Detect();
            Rebuild();
        }

        // 搜索或状态变了都来重画。
        void Rebuild()
        {
            // Clear removes controls without disposing them. They are copied out first so they can
            // be disposed without changing the collection while it is being cleared.
            flow.SuspendLayout();
            Control[] old = new Control[flow.Controls.Count];
            flow.Controls.CopyTo(old, 0);
            flow.Controls.Clear();
            foreach (Control c in old) c.Dispose();

            List<Entry> show = new List<Entry>();
            // Filtering keeps catalog order, which the group headers below rely on.
            foreach (Entry e in all) if (Hit(e)) show.Add(e);
            int found = 0; foreach (Entry e in show) if (e.Found) found++;
            // With a keyword, the installed count covers only the matches; for example, 3 matches
            // with 1 installed gives "matched 3 · installed 1". Without a keyword it reports
            // all.Count. The label is AutoSize, so its position is set again here.
            info.Text = keyword.Length > 0 ? ("匹配 " + show.Count + " 个 · 已装 " + found + " 个") : ("共 " + all.Count + " 个 · 本机已装 " + found + " 个");
            info.Location = new Point(search.Right + 16, 14);

            string group = null;
            foreach (Entry e in show)
            {
                // A header is emitted whenever the group differs from the previous row's. This
                // assumes entries of one group are adjacent in Build; otherwise a group would get
                // two headers.
                if (e.Group != group)
                {
                    group = e.Group;
                    Label h = new Label();
                    h.Text = group;
                    h.Font = Theme.Small;
                    h.ForeColor = Theme.Muted;
                    h.BackColor = Theme.Bg;
                    h.AutoSize = true;
                    h.Margin = new Padding(6, 14, 0, 7);
                    flow.Controls.Add(h);
                }
                flow.Controls.Add(new SoftRow(e, owner));
            }

            if (show.Count == 0)
            {
                Label h = new Label();
                h.Text = "没有匹配的软件，换个关键词试试。";
                h.Font = Theme.Body;
                h.ForeColor = Theme.Muted;
                h.BackColor = Theme.Bg;
                h.AutoSize = true;
                h.Margin = new Padding(8, 24, 0, 0);
                flow.Controls.Add(h);
            }

            // Widths are set while layout is suspended, so the single layout pass on resume uses
            // the final sizes.
            SyncWidths();
            flow.ResumeLayout();
            scroll.ScrollToTop();

            // 排到消息队尾再归位一次，那时布局已经重算完。
            if (IsHandleCreated)
            {
                // If posting fails, for example while the control is being torn down, the extra
                // scroll is simply dropped.
                try { BeginInvoke((MethodInvoker)delegate { scroll.ScrollToTop(); }); }
                catch { }
            }
        }

        bool Hit(Entry e)
        {
            // Case-insensitive substring test on name, group and alias. keyword is already
            // lower-cased, so only the fields are lowered; e.g. "zip" matches a name containing
            // "Zip". Alias may be null.
            if (keyword.Length == 0) return true;
            if (e.Name.ToLower().Contains(keyword)) return true;
            if (e.Group.ToLower().Contains(keyword)) return true;
            if (!string.IsNullOrEmpty(e.Alias) && e.Alias.ToLower().Contains(keyword)) return true;
            return false;
        }

        void SyncWidths()
        {
            // Usable width inside the flow's padding. For example, a client width of 640 with 20
            // px horizontal padding gives w = 620, and a card with zero side margins gets Width
            // 620. A zero or negative width, such as before layout, leaves cards as they are.
            int w = flow.ClientSize.Width - flow.Padding.Horizontal;
            if (w <= 0) return;
            foreach (Control c in flow.Controls)
            {
                SoftRow row = c as SoftRow;
                // Only cards are stretched; headers keep their auto size.
                if (row != null) row.Width = w - row.Margin.Horizontal;
            }
        }

        // ---- 检测 ----

        // 对着 Windows 的「安装/卸载程序」名字去认。
        // 在 64 位系统上，32 位程序登记在 WOW6432Node。
        void Detect()
        {
            List<string[]> installed = Scan();
            foreach (Entry e in all)
            {
                // Reset on each run so that an uninstalled program stops showing as found. Ver
                // takes the first non-empty version among matching records, in Scan's order.
                e.Found = false;
                e.Ver = "";
                foreach (string[] it in installed)
                {
                    if (MatchName(e, it[0]))
                    {
                        e.Found = true;
                        if (e.Ver.Length == 0) e.Ver = it[1];
                    }
                }
            }
        }

        static bool MatchName(Entry e, string display)
        {
            // Skip is checked before Match and vetoes it. For example, with Match "Foo" and Skip
            // "Foo Player", the name "Foo Player 3" is rejected even though it contains "Foo".
            if (string.IsNullOrEmpty(display)) return false;
            if (e.Skip != null)
                foreach (string s in e.Skip)
                    if (display.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // An entry without Match terms can never be detected.
            if (e.Match == null) return false;
            foreach (string k in e.Match)
                if (display.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // 每项两格，[名字, 版本]。
        static List<string[]> Scan()
        {
            List<string[]> list = new List<string[]>();
            // The two machine-wide locations (native and the 32-bit view), then the per-user
            // location.
            string[] paths = {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };
            for (int i = 0; i < paths.Length; i++)
            {
                // Only the third path is read from the current user's hive; the first two come
                // from the local machine.
                bool cu = i == 2;
                try
                {
                    using (RegistryKey hive = cu ? Registry.CurrentUser : Registry.LocalMachine)
                    using (RegistryKey root = hive.OpenSubKey(paths[i]))
                    {
                        // A missing location is skipped, not treated as an error.
                        if (root == null) continue;
                        foreach (string name in root.GetSubKeyNames())
                        {
                            // Errors are caught per subkey, so one unreadable record does not stop
                            // the rest of the scan.
                            try
                            {
                                using (RegistryKey k = root.OpenSubKey(name))
                                {
                                    if (k == null) continue;
                                    // Convert.ToString turns a missing value into an empty string,
                                    // so dv can be "" but never null.
                                    string dn = Convert.ToString(k.GetValue("DisplayName"));
                                    string dv = Convert.ToString(k.GetValue("DisplayVersion"));
                                    if (string.IsNullOrEmpty(dn)) continue;
                                    // The same program may be listed in several locations. Detect
                                    // tolerates the duplicates.
                                    list.Add(new string[] { dn, dv });
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return list;
        }

        // ---- 清单 ----

        static Entry E(string group, string name, string note, string url, string alias, string[] match, string[] skip)
        {
            // Positional factory that keeps the catalog lines short. Found and Ver keep their
            // defaults until Detect sets them.
            Entry e = new Entry();
            e.Group = group; e.Name = name; e.Note = note; e.Url = url;
            e.Alias = alias; e.Match = match; e.Skip = skip;
            return e;
        }

        /// <summary>
        /// params already packs the arguments into an array, so returning it lets term lists be
        /// written inline.
        /// </summary>
        static string[] M(params string[] a) { return a; }

        static List<Entry> Build()
        {
            // The order of adds is the display order and must keep each group's entries together
            // for Rebuild's headers. A null skip means no exclusions.
            List<Entry> L = new List<Entry>();

            // 聊天与办公
            L.Add(E("聊天与办公", "微信", "电脑版微信，聊天、文件、朋友圈", "https://pc.weixin.qq.com/", "wechat weixin", M("微信"), M("企业微信", "输入法")));
            L.Add(E("聊天与办公", "QQ", "QQ PC 版，聊天与群文件", "https://im.qq.com/index/", "qq tencent", M("QQ"), M("QQ音乐", "QQ浏览器", "QQ输入法", "QQ影音", "QQ游戏", "QQ拼音")));
            L.Add(E("聊天与办公", "钉钉", "企业沟通、会议、考勤", "https://www.dingtalk.com/", "dingtalk dingding", M("钉钉"), null));
            L.Add(E("聊天与办公", "飞书", "文档、会议、多维表格", "https://www.feishu.cn/download", "feishu lark", M("飞书", "Feishu", "Lark"), M("LarkPlayer")));
            L.Add(E("聊天与办公", "企业微信", "对接微信客户与内部办公", "https://work.weixin.qq.com/", "qiyeweixin wework", M("企业微信"), null));
            L.Add(E("聊天与办公", "WPS Office", "文档表格幻灯片，兼容 Office 格式", "https://www.wps.cn/", "wps office", M("WPS"), null));

            // 影音与直播
            L.Add(E("影音与直播", "网易云音乐", "在线音乐与本地播放", "https://music.163.com/#/download", "netease cloudmusic", M("网易云音乐", "NetEase Cloud"), null));
            L.Add(E("影音与直播", "QQ音乐", "在线音乐，无损音质", "https://y.qq.com/download/index.html", "qqmusic", M("QQ音乐"), null));
            L.Add(E("影音与直播", "PotPlayer", "本地视频播放，解码全、占用低", "https://potplayer.tv/", "potplayer daum", M("PotPlayer", "DAUM"), null));
            L.Add(E("影音与直播", "VLC", "万格式播放器，能播就能放", "https://www.videolan.org/vlc/", "vlc", M("VLC"), null));
            L.Add(E("影音与直播", "剪映", "视频剪辑，字幕、调色、导出", "https://www.capcut.cn/", "jianying capcut", M("剪映", "CapCut"), null));
            L.Add(E("影音与直播", "OBS Studio", "直播与录屏推流，免费开源", "https://obsproject.com/zh-cn/download", "obs studio", M("OBS"), null));
            L.Add(E("影音与直播", "抖音", "抖音电脑版，刷视频看直播", "https://www.douyin.com/downloadpage/pc", "douyin tiktok", M("抖音"), M("直播伴侣", "剪映")));
            L.Add(E("影音与直播", "抖音直播伴侣", "开播推流工具，美颜与场景", "https://streamingtool.douyin.com/", "zhibobanlv live", M("直播伴侣"), null));

            // 游戏与平台
            L.Add(E("游戏与平台", "Steam", "游戏库与创意工坊", "https://store.steampowered.com/about/", "steam", M("Steam"), null));
            L.Add(E("游戏与平台", "Epic Games", "每周免费游戏领取", "https://store.epicgames.com/zh-CN/download", "epic egs", M("Epic Games"), null));
            L.Add(E("游戏与平台", "WeGame", "腾讯游戏平台，国服游戏启动器", "https://www.wegame.com.cn/", "wegame tengu", M("WeGame", "腾讯游戏平台"), null));
            L.Add(E("游戏与平台", "网易UU加速器", "网游加速，掉线重连", "https://uu.163.com/", "uu", M("UU加速器", "网易UU"), null));

            // 下载工具
            L.Add(E("下载工具", "迅雷", "多线程下载，离线与云盘", "https://www.xunlei.com/", "xunlei thunder", M("迅雷"), M("迅雷影音")));
            L.Add(E("下载工具", "Motrix", "开源全能下载器，支持 BT 与磁力", "https://motrix.app/", "motrix aria2", M("Motrix"), null));
            L.Add(E("下载工具", "IDM", "浏览器接管下载，多线程分段", "https://www.internetdownloadmanager.com/", "idm", M("Internet Download Manager", "IDM"), null));

            // 系统与工具
            L.Add(E("系统与工具", "7-Zip", "免费压缩解压，无广告", "https://www.7-zip.org/", "7zip 7z", M("7-Zip"), null));
            L.Add(E("系统与工具", "Bandizip", "解压快，带图片预览", "https://cn.bandisoft.com/bandizip/", "bandizip", M("Bandizip"), null));
            L.Add(E("系统与工具", "Everything", "秒搜全盘文件，装机必备", "https://www.voidtools.com/zh-cn/", "everything", M("Everything"), null));
            L.Add(E("系统与工具", "PowerToys", "微软官方效率增强套件", "https://learn.microsoft.com/zh-cn/windows/powertoys/install", "powertoys", M("PowerToys"), null));
            L.Add(E("系统与工具", "CrystalDiskInfo", "看硬盘健康度与温度", "https://crystalmark.info/en/software/crystaldiskinfo/", "cdi 硬盘检测", M("CrystalDiskInfo"), null));
            L.Add(E("系统与工具", "火绒安全", "轻量杀毒，不弹窗不捆绑", "https://www.huorong.cn/", "huorong", M("火绒"), M("火绒剑")));

            // 浏览器
            L.Add(E("浏览器", "Chrome", "谷歌浏览器，扩展生态全", "https://www.google.cn/chrome/", "chrome google", M("Google Chrome"), null));
            L.Add(E("浏览器", "Edge", "系统自带，内核同 Chrome", "https://www.microsoft.com/zh-cn/edge", "edge msedge", M("Microsoft Edge"), null));

            // 远程与网盘
            L.Add(E("远程与网盘", "向日葵", "远程控制与远程协助", "https://sunlogin.oray.com/", "sunlogin xiangrikui", M("向日葵"), null));
            L.Add(E("远程与网盘", "ToDesk", "远程桌面，免费版够用", "https://www.todesk.com/", "todesk", M("ToDesk"), null));
            L.Add(E("远程与网盘", "百度网盘", "大文件分享与备份", "https://pan.baidu.com/download", "baiduyun", M("百度网盘", "百度云"), null));
            L.Add(E("远程与网盘", "夸克网盘", "下载不限速，手机电脑互通", "https://pan.quark.cn/", "quark", M("夸克"), M("夸克浏览器")));

            // 输入法
            L.Add(E("输入法", "搜狗输入法", "词库大，皮肤多", "https://shurufa.sogou.com/", "sogou", M("搜狗输入法"), null));
            L.Add(E("输入法", "微信输入法", "无广告，跨设备同步", "https://z.weixin.qq.com/", "wechat input", M("微信输入法"), null));

            return L;
        }

        /// <summary>
        /// One catalog item. Group, Name, Note, Url, Alias, Match and Skip are fixed by Build.
        /// Found and Ver are rewritten by every Detect and read by Rebuild and SoftRow.
        /// </summary>
        public class Entry
        {
            public string Group, Name, Note, Url, Ver;
            public string[] Match, Skip;
            public string Alias;
            public bool Found;
        }
    }

    class SoftRow : Card
    {
        public SoftPage.Entry E;
        Label name, sub;
        Button go;

        public SoftRow(SoftPage.Entry e, MainForm owner)
        {
            E = e;
            // The width 600 is only a starting size; SyncWidths replaces it with the panel width.
            // The 6 px bottom margin spaces the cards apart.
            Height = 62;
            Width = 600;
            Radius = 9;
            Fill = Theme.Card;
            BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, 6);

            name = L(e.Name, Theme.H2, Theme.Text);
            name.Location = new Point(18, 10);

            string subTxt;
            Color subCol;
            if (e.Found)
            {
                // For example, a found entry with version "1.2" reads "installed · 1.2 · note".
                // When the version is empty the middle part is left out.
                subTxt = "已安装" + (e.Ver.Length > 0 ? "  ·  " + e.Ver : "") + "  ·  " + e.Note;
                subCol = Theme.Green;
            }
            else
            {
                subTxt = "未检测到安装记录  ·  " + e.Note;
                subCol = Theme.Muted;
            }
            sub = L(subTxt, Theme.Small, subCol);
            // Fixed size with an ellipsis, so long notes are cut off instead of running under the
            // button.
            sub.AutoSize = false;
            sub.Height = 17;
            sub.AutoEllipsis = true;
            sub.Location = new Point(18, 34);

            go = Ui.FlatButton("官网下载");
            go.Width = 96;
            go.Height = 32;
            go.Location = new Point(Width - 114, 15);
            go.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Copied into locals so that the click handler captures plain strings.
            string url = e.Url, nm = e.Name;
            go.Click += delegate
            {
                // On .NET Framework, Process.Start with a URL goes through the shell, which opens
                // it in the default browser. Any failure is shown in the status bar instead of
                // being thrown.
                try { System.Diagnostics.Process.Start(url); owner.SetStatus("已打开 " + nm + " 官网：" + url); }
                catch (Exception ex) { owner.SetStatus("打不开链接：" + ex.Message); }
            };

            Controls.Add(name);
            Controls.Add(sub);
            Controls.Add(go);

            // The row is resized by SyncWidths, so its button and sub label are recomputed on
            // every resize.
            Resize += delegate { LayoutRow(); };
            LayoutRow();
        }

        static Label L(string t, Font f, Color c)
        {
            // Card background so that labels blend into the card fill.
            return new Label { Text = t, Font = f, ForeColor = c, BackColor = Theme.Card, AutoSize = true };
        }

        void LayoutRow()
        {
            // The button keeps an 18 px right inset (114 − 96). For example, Width 620 puts it at
            // x 506 and gives sub a width of max(40, 620 − 148) = 472. Very narrow rows keep sub
            // at least 40 px wide.
            go.Location = new Point(Width - 114, 15);
            sub.Width = Math.Max(40, Width - 18 - 130);
        }
    }
}
