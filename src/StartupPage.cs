/*
 * Builds the page of programs that run at sign-in. Collect reads values under the current-user and
 * machine Run and RunOnce keys, plus the 32-bit Run key on the machine hive. It also reads the
 * files in both startup folders and everything this page earlier switched off. Fill turns that
 * list into grouped StartupRow cards, filtered by the search text. Flipping a row's switch goes
 * through Apply to Disable or Enable: these delete a registry value and append it to a
 * tab-separated backup file, or move a startup file into a backup folder, and the reverse. After
 * each toggle the list is collected again from disk and registry, so rows show the real state
 * rather than the switch position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SwiftTune
{
    /// <summary>启动项：把「开机自启」的东西管起来。禁用注册表 Run 系的项时删掉该值，原值存进备份文件；
    /// 启动文件夹里的文件挪到备份目录。开关是可逆的，随时能打开。</summary>
    class StartupPage : UserControl
    {
        /// <summary>
        /// Receives the status message after each toggle.
        /// </summary>
        MainForm owner;
        FlowLayoutPanel flow;
        ScrollBox scroll;
        TextBox search;
        Label info;
        /// <summary>
        /// Set only while Reload runs; a second Reload during that time returns at once.
        /// </summary>
        bool busy;

        public StartupPage(MainForm o)
        {
            owner = o;
            BackColor = Theme.Bg;

            var stack = new StackPanel();
            stack.Dock = DockStyle.Fill;
            Controls.Add(stack);

            // 搜索 + 刷新
            var head = new Panel();
            head.Dock = DockStyle.Top; head.Height = 56; head.BackColor = Theme.Bg;

            search = new TextBox();
            search.BorderStyle = BorderStyle.FixedSingle;
            search.BackColor = Theme.Card; search.ForeColor = Theme.Text;
            search.Font = Theme.Body;
            search.Location = new Point(0, 8); search.Width = 240;
            TextBoxExt.PlaceholderTextCompat(search, "搜索名称或命令…");
            // Each keystroke re-filters the cached items without touching the registry; the text
            // is trimmed, so a query of only spaces shows everything.
            search.TextChanged += delegate
            {
                filter = search.Text.Trim();
                Fill();
            };

            var refresh = Ui.FlatButton("刷新列表");
            refresh.Width = 92;
            refresh.Location = new Point(252, 6);

            info = new Label();
            info.Font = Theme.Small; info.ForeColor = Theme.Muted; info.BackColor = Theme.Bg;
            info.AutoSize = true; info.Location = new Point(356, 15);

            head.Controls.Add(search);
            head.Controls.Add(refresh);
            head.Controls.Add(info);
            stack.AddRow(head, 56);

            scroll = new ScrollBox();
            scroll.Dock = DockStyle.Fill;
            stack.AddRow(scroll, -1);
            flow = scroll.Flow;
            // Rows carry a fixed width of their own, so they are stretched again whenever the flow
            // panel's client size changes.
            flow.ClientSizeChanged += delegate { SyncRowWidths(); };

            var hint = new Label();
            hint.Text = "提示：禁用的是「开机自启」，随时可以点开关恢复；装完系统清一遍就够了。";
            hint.Font = Theme.Small; hint.ForeColor = Theme.Muted; hint.BackColor = Theme.Bg;
            hint.AutoSize = true; hint.Dock = DockStyle.Bottom;
            hint.Padding = new Padding(2, 6, 0, 2);
            Controls.Add(hint);

            refresh.Click += delegate { Reload(); };
        }

        // ---------------- 数据 ----------------

        /// <summary>开机自启的注册表位置。</summary>
        static readonly string[] RegKeys = new[]
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        public override string ToString() { return "启动项"; }
        public void ActivatePage() { Reload(); }

        /// <summary>
        /// One startup entry, live or disabled. Registry entries use Hive, Key, ValueName, Kind and
        /// Data to recreate the value exactly. Folder entries (IsFolder) use FilePath, which points
        /// into the startup folder when enabled and into the backup folder when disabled.
        /// </summary>
        public class Item
        {
            public string Name;       // 显示名
            public string Source;     // 分组标题
            public string Command;    // 要执行的那行
            public bool   Enabled;
            public bool   IsFolder;
            public string Hive, Key, ValueName, FilePath;
            public int    Kind;       // 注册表值类型
            public string Data;       // 注册表值的原始数据
            public string ExePath;    // 拿来取图标的 exe
        }
        /// <summary>
        /// Result of the last Collect; Fill only reads it, so filtering never queries the registry
        /// again.
        /// </summary>
        List<Item> items = new List<Item>();
        string filter = "";

        /// <summary>
        /// Replaces items with a fresh scan and redraws; busy is cleared in finally, so an
        /// exception in Collect or Fill does not block later reloads.
        /// </summary>
        public void Reload()
        {
            if (busy) return;
            busy = true;
            try
            {
                items = Collect();
                Fill();
            }
            finally { busy = false; }
        }

        void Fill()
        {
            // Without a window handle nothing is drawn; a later Reload after the control is
            // created fills the list.
            if (!IsHandleCreated) return;
            flow.SuspendLayout();
            // Old rows are copied out before Clear and disposed afterwards, because Clear only
            // detaches controls and leaves their handles alive.
            var old = new Control[flow.Controls.Count];
            flow.Controls.CopyTo(old, 0);
            flow.Controls.Clear();
            foreach (var c in old) c.Dispose();

            int on = 0;
            foreach (var it in items) if (it.Enabled) on++;
            info.Text = "共 " + items.Count + " 项 · " + on + " 项启用中";
            info.Location = new Point(356, 15);

            // 各来源各有几项，分组标题上能看出来
            var counts = new Dictionary<string, int>();
            // Counts are taken over all items before filtering, so a header shows the total for
            // its source, not the number of matches.
            foreach (var it in items)
            {
                if (!counts.ContainsKey(it.Source)) counts[it.Source] = 0;
                counts[it.Source]++;
            }

            string curGroup = null;
            int n = 0;
            foreach (var it in items)
            {
                if (filter.Length > 0 &&
                    it.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    it.Command.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A header is added whenever the source differs from the previous visible item;
                // Collect adds each registry key and folder as one consecutive block.
                if (it.Source != curGroup)
                {
                    curGroup = it.Source;
                    flow.Controls.Add(MakeGroupHeader(it.Source, counts[it.Source]));
                }

                var row = new StartupRow(it);
                // The handler reads the item and the wanted state back from the sending row, so
                // each row acts only on its own item.
                row.Toggled += delegate(object s, EventArgs e)
                {
                    var r = (StartupRow)s;
                    Apply(r.It, r.Sw.IsOn);
                };
                flow.Controls.Add(row);
                n++;
            }

            // n counts only rows that passed the filter, so the message can tell an empty search
            // result from having no entries at all.
            if (n == 0)
            {
                var none = new Label();
                none.Text = filter.Length > 0 ? "没有匹配的启动项" : "没有发现任何自启项，系统很干净。";
                none.Font = Theme.Body; none.ForeColor = Theme.Muted; none.BackColor = Theme.Bg;
                none.AutoSize = true; none.Margin = new Padding(8, 24, 0, 0);
                flow.Controls.Add(none);
            }

            SyncRowWidths();
            flow.ResumeLayout();
        }

        Label MakeGroupHeader(string title, int count)
        {
            var l = new Label();
            l.Text = title + "   ·   " + count + " 项";
            l.Font = Theme.Small; l.ForeColor = Theme.Muted; l.BackColor = Theme.Bg;
            l.AutoSize = true;
            l.Margin = new Padding(6, 14, 0, 7);
            return l;
        }

        void SyncRowWidths()
        {
            // Usable width inside the panel padding; a client width of 640 with 8 pixels of
            // padding on each side gives 624, and StartupRow's horizontal margin is 0, so rows
            // become 624 wide.
            int w = flow.ClientSize.Width - flow.Padding.Horizontal;
            // Skipped while the panel has no width yet; the ClientSizeChanged handler runs it
            // again later.
            if (w <= 0) return;
            foreach (Control c in flow.Controls)
            {
                var r = c as StartupRow;
                if (r != null) r.Width = (w - r.Margin.Horizontal);
            }
        }

        // ---------------- 启停 ----------------

        void Apply(Item it, bool wantOn)
        {
            // Both paths report failure by returning false and leaving a message in Sys.LastError.
            // That message is logged and shown in the status line, with a hint about admin rights
            // when it is empty. It is then cleared so it cannot carry over to the next toggle.
            bool ok = wantOn ? Enable(it) : Disable(it);
            Sys.Log("启动项 [" + it.Name + "] 请求=" + (wantOn ? "启用" : "禁用")
                    + " 结果=" + ok + " 位置=" + (it.IsFolder ? it.FilePath : it.Hive + "\\" + it.Key)
                    + " 错误=" + Sys.LastError);
            if (ok) owner.SetStatus((wantOn ? "已恢复自启：" : "已禁用自启：") + it.Name);
            else owner.SetStatus("操作失败：" + it.Name + (Sys.LastError != null && Sys.LastError.Length > 0 ? " —— " + Sys.LastError : "（可能需要管理员权限）"));
            Sys.LastError = "";
            // Reloading rebuilds every row from the real state, so a failed toggle puts the switch
            // back and a successful one shows the item in its new form.
            Reload();
        }

        List<Item> Collect()
        {
            var list = new List<Item>();
            // HKCU entries come first, then HKLM; the 32-bit Run key under WOW6432Node is scanned
            // only on the machine hive.
            foreach (string hiveName in new[] { "HKCU", "HKLM" })
            {
                var keys = new List<string>(RegKeys);
                if (hiveName == "HKLM") keys.Add(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");
                foreach (string k in keys)
                {
                    // Each key is opened read-only, and any exception skips just that key.
                    try
                    {
                        using (var root = hiveName == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine)
                        using (var key = root.OpenSubKey(k))
                        {
                            if (key == null) continue;
                            foreach (string vn in key.GetValueNames())
                            {
                                // The unnamed default value is ignored.
                                if (vn.Length == 0) continue;
                                // DoNotExpandEnvironmentNames keeps %VAR% references as written,
                                // so Disable backs up and Enable restores the exact original text;
                                // IconSource expands them only to find the icon.
                                object raw = key.GetValue(vn, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                                if (raw == null) continue;
                                var it = new Item();
                                it.Name = vn;
                                it.Hive = hiveName; it.Key = k; it.ValueName = vn;
                                // Multi-string values keep their strings joined by \0 and binary values
                                // their bytes in Base64, so the backup line holds the data itself.
                                it.Data = raw is string[] ? string.Join("\0", (string[])raw)
                                        : raw is byte[] ? Convert.ToBase64String((byte[])raw) : raw.ToString();
                                // The value type is kept so Enable can write the data back with
                                // the same kind, for example ExpandString instead of String.
                                it.Kind = (int)key.GetValueKind(vn);
                                it.Source = GroupName(hiveName, k);
                                it.Command = it.Data;
                                it.Enabled = true;
                                it.ExePath = IconSource(it.Data);
                                list.Add(it);
                            }
                        }
                    }
                    catch { }
                }
            }

            // 启动文件夹
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "用户启动文件夹");
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "公共启动文件夹");

            // 已禁用的（我们自己备份过的），不做成开关就没地方恢复了
            AddDisabledFromBackup(list);
            // Order is registry values, then startup folders, then backed-up disabled items.
            return list;
        }

        /// <summary>
        /// Builds the group title from hive and key path: HKLM with the WOW6432Node Run key gives
        /// "注册表 · 所有用户 Run（32位）". Backed-up values pass through it as well, so they get the same
        /// title as live values from that key.
        /// </summary>
        static string GroupName(string hive, string keyPath)
        {
            bool once = keyPath.EndsWith("RunOnce");
            bool wow  = keyPath.IndexOf("WOW6432Node", StringComparison.OrdinalIgnoreCase) >= 0;
            string who = hive == "HKCU" ? "当前用户" : "所有用户";
            return "注册表 · " + who + (once ? " RunOnce" : " Run") + (wow ? "（32位）" : "");
        }

        void AddFolder(List<Item> list, string dir, string label)
        {
            try
            {
                if (dir == null || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    // Only these five extensions are listed; other files in the folder, such as
                    // desktop.ini, are passed over.
                    string ext = Path.GetExtension(f).ToLower();
                    if (ext != ".lnk" && ext != ".url" && ext != ".exe" && ext != ".bat" && ext != ".cmd") continue;
                    var it = new Item();
                    it.Name = Path.GetFileNameWithoutExtension(f);
                    it.FilePath = f;
                    it.IsFolder = true;
                    it.Source = label;
                    it.Command = Path.GetFileName(f);
                    it.Enabled = true;
                    // Only shortcuts and executables get an icon path; .url, .bat and .cmd rows
                    // draw the text placeholder.
                    it.ExePath = (ext == ".lnk" || ext == ".exe") ? f : null;
                    list.Add(it);
                }
            }
            catch { }
        }

        /// <summary>把一条启动项里藏着的、指向可执行文件的路径挑出来当它的图标来源：
        /// 带引号的取引号里的；不带引号的取到第一个 .exe / 空格。</summary>
        static string IconSource(string cmd)
        {
            // Quoted "C:\Tools\a.exe" -min gives C:\Tools\a.exe; C:\Tools\a.exe -min is cut right
            // after the first .exe; run.bat arg is cut at the first space. A path that does not
            // exist, or any exception, gives null, meaning no icon.
            try
            {
                if (cmd == null) return null;
                string s = cmd.Trim();
                if (s.StartsWith("\""))
                {
                    int e = s.IndexOf('"', 1);
                    // e > 1 rejects an empty pair of quotes; with no closing quote the string is
                    // left whole.
                    if (e > 1) s = s.Substring(1, e - 1);
                }
                else
                {
                    int e = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    // e + 4 keeps the ".exe" itself in the result.
                    if (e > 0) s = s.Substring(0, e + 4);
                    else
                    {
                        int sp = s.IndexOf(' ');
                        if (sp > 0) s = s.Substring(0, sp);
                    }
                }
                // Expansion happens here because the values were read unexpanded.
                s = Environment.ExpandEnvironmentVariables(s);
                if (File.Exists(s)) return s;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rebuilds disabled items from what Disable saved: one line per registry value in the
        /// backup file, and one file per item in each subfolder of the file backup root.
        /// </summary>
        void AddDisabledFromBackup(List<Item> list)
        {
            // 注册表项
            try
            {
                if (File.Exists(BackupFile))
                {
                    foreach (string line in File.ReadAllLines(BackupFile))
                    {
                        if (line.Trim().Length == 0) continue;
                        // Fields are hive, key, value name, numeric kind and data, separated by
                        // tabs; lines with fewer than five fields are skipped.
                        string[] f = line.Split('\t');
                        if (f.Length < 5) continue;
                        var it = new Item();
                        it.Enabled = false;
                        it.Hive = f[0]; it.Key = f[1]; it.ValueName = f[2];
                        // A kind that does not parse leaves 0.
                        int kind; int.TryParse(f[3], out kind); it.Kind = kind;
                        it.Data = f[4];
                        it.Name = it.ValueName;
                        it.Source = GroupName(it.Hive, it.Key);
                        it.Command = it.Data;
                        it.ExePath = IconSource(it.Data);
                        list.Add(it);
                    }
                }
            }
            catch { }

            // 启动文件夹里被我们挪走的
            try
            {
                if (Directory.Exists(FileBackupRoot))
                    foreach (string dir in Directory.GetDirectories(FileBackupRoot))
                    {
                        // A subfolder named "common" maps back to the public startup folder and
                        // any other to the user one, matching the names Disable picks.
                        string label = Path.GetFileName(dir) == "common" ? "公共启动文件夹" : "用户启动文件夹";
                        foreach (string f in Directory.GetFiles(dir))
                        {
                            var it = new Item();
                            it.Enabled = false; it.IsFolder = true;
                            it.Name = Path.GetFileNameWithoutExtension(f);
                            it.FilePath = f;
                            it.Source = label;
                            it.Command = Path.GetFileName(f);
                            it.Data = "";
                            string ext = Path.GetExtension(f).ToLower();
                            it.ExePath = (ext == ".lnk" || ext == ".exe") ? f : null;
                            list.Add(it);
                        }
                    }
            }
            catch { }
        }

        // ---------------- 启停实现 ----------------

        /// <summary>禁用：注册表项直接删掉，原值存到备份；启动文件夹里的文件挪进备份目录。
        /// 只处理自启的那几处。可逆。</summary>
        bool Disable(Item it)
        {
            try
            {
                // Folder items are moved, not deleted, and keep their file name.
                if (it.IsFolder)
                {
                    // Titles containing "公共" mean the public startup folder and go to common, all
                    // others to user; Enable uses the same split.
                    string sub = it.Source.IndexOf("公共") >= 0 ? "common" : "user";
                    string dir = Path.Combine(FileBackupRoot, sub);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // File.Move throws if the backup folder already holds a file with that name;
                    // the catch turns the exception into the error message.
                    File.Move(it.FilePath, Path.Combine(dir, Path.GetFileName(it.FilePath)));
                    return true;
                }

                // Opened writable; without write access to the key, this throws and the catch
                // reports the error.
                using (var root = it.Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine)
                using (var key = root.OpenSubKey(it.Key, true))
                {
                    // DeleteValue with false does not throw when the value is already gone.
                    if (key == null) { Sys.LastError = "打不开注册表键"; return false; }
                    // 写一行备份
                    string line = it.Hive + "\t" + it.Key + "\t" + it.ValueName + "\t" + it.Kind + "\t" + it.Data + "\n";
                    // Appending keeps the lines of values disabled earlier; the line is written
                    // before the value is deleted, so a failed write leaves the value in place.
                    File.AppendAllText(BackupFile, line, System.Text.Encoding.UTF8);
                    // 原值记下来，开的时候还原
                    key.DeleteValue(it.ValueName, false);
                }
                return true;
            }
            catch (Exception ex) { Sys.LastError = ex.Message; return false; }
        }

        /// <summary>
        /// Reverses Disable. Folder items move from the backup folder back into the live startup
        /// folder. Registry items are written back with their saved type and then dropped from the
        /// backup file.
        /// </summary>
        bool Enable(Item it)
        {
            try
            {
                if (it.IsFolder)
                {
                    string sub = it.Source.IndexOf("公共") >= 0 ? "common" : "user";
                    string dir = sub == "common" ? Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
                                                 : Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                    string dest = Path.Combine(dir, Path.GetFileName(it.FilePath));
                    // If the startup folder already holds a file of that name, the move throws and
                    // the item stays disabled.
                    File.Move(it.FilePath, dest);
                    return true;
                }

                using (var root = it.Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine)
                using (var key = root.CreateSubKey(it.Key))
                {
                    // CreateSubKey makes the key again if it was removed after the value was
                    // disabled.
                    if (key == null) { Sys.LastError = "打不开注册表键"; return false; }
                    object data = it.Data;
                    if (it.Kind == (int)RegistryValueKind.MultiString) data = it.Data.Split('\0');
                    else if (it.Kind == (int)RegistryValueKind.Binary) data = Convert.FromBase64String(it.Data);
                    key.SetValue(it.ValueName, data, (RegistryValueKind)it.Kind);
                    // Runs only after SetValue succeeds, so a failed restore keeps its backup line
                    // and the item still shows as disabled; a backup file that cannot be rewritten
                    // takes the value out again, so the item is not listed twice.
                    if (!RemoveBackupLine(it)) { key.DeleteValue(it.ValueName, false); return false; }
                }
                return true;
            }
            catch (Exception ex) { Sys.LastError = ex.Message; return false; }
        }

        /// <summary>
        /// Rewrites the backup file without any line whose hive, key and value name match, so
        /// duplicate lines for one value are all removed; blank lines are dropped too. A failure
        /// leaves its message in Sys.LastError and gives false.
        /// </summary>
        static bool RemoveBackupLine(Item it)
        {
            try
            {
                if (!File.Exists(BackupFile)) return true;
                var keep = new List<string>();
                foreach (string line in File.ReadAllLines(BackupFile))
                {
                    if (line.Trim().Length == 0) continue;
                    string[] f = line.Split('\t');
                    if (f.Length >= 3 && f[0] == it.Hive && f[1] == it.Key && f[2] == it.ValueName) continue;
                    keep.Add(line);
                }
                File.WriteAllLines(BackupFile, keep, System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception ex) { Sys.LastError = ex.Message; return false; }
        }

        /// <summary>
        /// Per-user local application-data folder holding all backups, created on first access; a
        /// creation failure is ignored and the path is returned anyway.
        /// </summary>
        static string BackupDir
        {
            get
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SwiftTune");
                try { if (!Directory.Exists(p)) Directory.CreateDirectory(p); } catch { }
                return p;
            }
        }
        static string BackupFile { get { return Path.Combine(BackupDir, "startup_disabled.tsv"); } }
        static string FileBackupRoot { get { return Path.Combine(BackupDir, "files"); } }

        /// <summary>
        /// Scans again each time the page becomes visible, so changes made outside the program show
        /// up.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) ActivatePage();
        }
    }

    /// <summary>一行启动项。左侧是 exe 图标，找不到图标时用文字占位。</summary>
    class StartupRow : Card
    {
        /// <summary>
        /// The item this row was built for; the page's Toggled handler reads it back.
        /// </summary>
        public StartupPage.Item It;
        public ToggleSwitch Sw;
        Label name, sub, state;
        Bitmap icon;
        bool hover;

        /// <summary>
        /// Raised when the switch changes; the sender is the row, not the switch.
        /// </summary>
        public event EventHandler Toggled;

        public StartupRow(StartupPage.Item it)
        {
            It = it;
            Height = 58;
            Width = 600;
            Radius = 9; Fill = Theme.Card; BackColor = Theme.Bg;
            Margin = new Padding(0, 0, 0, 6);

            // The bitmap comes from the shared cache, so rows with the same exe path get the same
            // object.
            icon = IconCache.Get(it.ExePath);

            name = MkLabel(it.Name, Theme.H2, it.Enabled ? Theme.Text : Theme.Muted);
            name.Location = new Point(58, 9);
            sub = MkLabel(it.Command, Theme.Small, Theme.Muted);
            // Fixed height with AutoEllipsis, so a long command line is cut short instead of
            // wrapping; LayoutRow sets its width.
            sub.AutoSize = false; sub.Height = 17;
            sub.AutoEllipsis = true;
            sub.Location = new Point(58, 32);

            state = MkLabel(it.Enabled ? "已启用" : "已禁用", Theme.Small, it.Enabled ? Theme.Green : Theme.Muted);
            state.AutoSize = true;

            Sw = new ToggleSwitch();
            Sw.BackColor = Theme.Card;
            Sw.Location = new Point(Width - 62, 17);
            Sw.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The initial state is set before the Changed handler below is attached, so building a
            // row does not fire Toggled.
            Sw.SetSilent(it.Enabled);
            Sw.Changed += delegate { if (Toggled != null) Toggled(this, EventArgs.Empty); };

            Controls.Add(name);
            Controls.Add(sub);
            Controls.Add(state);
            Controls.Add(Sw);
            Resize += delegate { LayoutRow(); };
            LayoutRow();
        }

        static Label MkLabel(string text, Font f, Color c)
        {
            return new Label { Text = text, Font = f, ForeColor = c, BackColor = Theme.Card, AutoSize = true };
        }

        void LayoutRow()
        {
            Sw.Location = new Point(Width - 62, 17);
            // Right-aligned against the switch: at width 600 the switch sits at x 538, and a state
            // label 40 pixels wide goes at 538 - 40 - 12 = 486.
            state.Location = new Point(Width - 62 - state.Width - 12, 19);
            // Leaves 130 pixels on the right for the state label and switch, and is never narrower
            // than 40; at width 600 it is 600 - 58 - 130 = 412.
            sub.Width = Math.Max(40, Width - 58 - 130);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; PaintBg(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; PaintBg(); base.OnMouseLeave(e); }
        void PaintBg()
        {
            Color c = hover ? Theme.CardHi : Theme.Card;
            Fill = c;
            // Children take the card's new color so their own backgrounds match the hover fill.
            foreach (Control ch in Controls) ch.BackColor = c;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Icon box of 30 by 30 pixels at 16,14, left of the text that starts at x 58.
            Rectangle ir = new Rectangle(16, 14, 30, 30);
            if (icon != null)
            {
                using (var path = Ui.Round(ir, 7))
                {
                    // The previous clip is saved and restored so the rounded clip does not affect
                    // painting after the icon.
                    var clip = g.Clip;
                    g.SetClip(path);
                    g.DrawImage(icon, ir);
                    g.Clip = clip;
                }
            }
            else
            {
                // Without an icon, a rounded square stands in, lighter while hovered, with the
                // character 启 centered in it.
                using (var path = Ui.Round(ir, 7))
                using (var b = new SolidBrush(hover ? Color.FromArgb(54, 62, 76) : Color.FromArgb(44, 50, 62)))
                    g.FillPath(b, path);
                using (var b = new SolidBrush(Theme.Muted))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("启", Theme.Small, b, new RectangleF(ir.X, ir.Y, ir.Width, ir.Height), sf);
            }
        }
    }
}
