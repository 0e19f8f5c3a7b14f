/*
 * Wraps the low-level system operations the tuning tool needs in one static class: running console
 * tools and PowerShell with captured output, reading and writing registry values, changing service
 * start modes, toggling hibernation, removing and re-registering packaged apps, and flipping
 * Settings switches through UI Automation. Write operations report failure by returning false or
 * an empty string and, in several cases, put a readable reason in the shared LastError field and
 * append it to a log file in the temp folder. Many operations follow a write-then-verify pattern:
 * they run a tool, wait, and reread the registry or package list to decide success. The
 * information readers query the registry, WMI and a kernel memory call and return display strings,
 * and the RAM summary is cached after its first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

namespace SwiftTune
{
    /// <summary>底层工具：进程、注册表、系统信息</summary>
    internal static class Sys
    {
        /// <summary>
        /// Mirrors the structure GlobalMemoryStatusEx fills; it is marshalled by position, so field
        /// order and types must not change, and dwLength must hold the struct size before the call,
        /// as Mem sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Holds RamInfo's result after the first call, including the failure text, so WMI is
        /// queried at most once per process.
        /// </summary>
        private static string ramCache = null;

        // ---------------- 命令执行 ----------------
        public static string LastError = "";   // 最近一次组策略/服务写入失败的原因（界面可显示）
        /// <summary>
        /// Read only by IsWin11, where it short-circuits the build check to false.
        /// </summary>
        public static bool ForceWin10 = false; // 开启时在 Win11 上也按 Win10 处理

        /// <summary>
        /// Starts the program hidden with the system folder as working directory and returns only
        /// its standard output; any exception, such as a missing program, yields an empty string,
        /// which callers cannot tell apart from a tool that printed nothing.
        /// </summary>
        public static string Run(string file, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(file, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
                };
                using (var p = Process.Start(psi))
                {
                    string s = p.StandardOutput.ReadToEnd();
                    // ReadToEnd has already blocked until the output stream closed; this wait of up to
                    // 15 seconds covers the exit itself, and the output is returned whether or not the
                    // process finished.
                    p.WaitForExit(15000);
                    return s;
                }
            }
            catch { return ""; }
        }

        // ---------------- 注册表 ----------------
        public static RegistryKey Root(string hive)
        {
            // Only the exact string "HKCU" selects the current user; every other value, including
            // a typo, falls through to the local machine hive.
            return hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
        }

        /// <summary>
        /// A missing key, a missing value or a value Convert cannot turn into an int (a string
        /// "abc", for instance) all yield def; a string value "5" converts to 5.
        /// </summary>
        public static int RegInt(string hive, string path, string name, int def)
        {
            try
            {
                using (var k = Root(hive).OpenSubKey(path))
                {
                    if (k == null) return def;
                    object v = k.GetValue(name);
                    return v == null ? def : Convert.ToInt32(v);
                }
            }
            catch { return def; }
        }

        /// <summary>
        /// Returns def for a missing key or value or any read error; other value kinds are turned
        /// into text with ToString.
        /// </summary>
        public static string RegStr(string hive, string path, string name, string def)
        {
            try
            {
                using (var k = Root(hive).OpenSubKey(path))
                {
                    if (k == null) return def;
                    object v = k.GetValue(name);
                    return v == null ? def : v.ToString();
                }
            }
            catch { return def; }
        }

        /// <summary>
        /// Delegates to TrySetInt, so a failure here also sets LastError and writes the log.
        /// </summary>
        public static bool SetInt(string hive, string path, string name, int val)
        {
            return TrySetInt(hive, path, name, val);
        }

        /// <summary>
        /// Creates the key path if it is missing; unlike TrySetInt, a failure only returns false,
        /// with no LastError and no log entry.
        /// </summary>
        public static bool SetStr(string hive, string path, string name, string val)
        {
            try
            {
                using (var k = Root(hive).CreateSubKey(path))
                {
                    k.SetValue(name, val, RegistryValueKind.String);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The key is opened writable; a missing key is skipped, DeleteValue with false does not
        /// throw for a missing value, and every other error is swallowed.
        /// </summary>
        public static void DelValue(string hive, string path, string name)
        {
            try
            {
                using (var k = Root(hive).OpenSubKey(path, true))
                    if (k != null) k.DeleteValue(name, false);
            }
            catch { }
        }

        /// <summary>服务启动类型：-1 表示不存在</summary>
        public static int SvcStart(string name)
        {
            // Returns the raw Start value (4, 3 or 2 as SvcStartValue maps them), or -1 when the
            // service key or its Start value does not exist.
            return RegInt("HKLM", "SYSTEM\\CurrentControlSet\\Services\\" + name, "Start", -1);
        }

        // ---------------- 权限 / 诊断 ----------------
        public static bool IsAdmin()
        {
            // Checks whether the current token is in the Administrators role; under UAC a
            // non-elevated process of an admin user reports false. Any exception counts as not
            // admin.
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Appends a timestamped UTF-8 line to SwiftTune.log in the temp folder; write errors are
        /// swallowed so logging can never make a caller fail.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                string log = Path.Combine(Path.GetTempPath(), "SwiftTune.log");
                File.AppendAllText(log,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>有返回值的写注册表：成功 true，失败记录原因（界面可读）。</summary>
        public static bool TrySetInt(string hive, string path, string name, int val)
        {
            // Opens the key writable and creates it only when opening fails; writing with the
            // DWord kind replaces an existing value of another kind.
            try
            {
                RegistryKey root = Root(hive);
                RegistryKey key = root.OpenSubKey(path, true);
                if (key == null) key = root.CreateSubKey(path);
                if (key == null) throw new IOException("无法打开或创建键");
                // The using block disposes whichever key object was obtained, opened or newly
                // created, once the value is written.
                using (key)
                    key.SetValue(name, val, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                // The reason names hive, path, value and attempted number, the exception type and
                // message, and whether the process was elevated, so the interface can show why a
                // write failed.
                string why = "写 " + hive + "\\" + path + "  [" + name + "=" + val + "] 失败："
                    + ex.GetType().Name + " " + ex.Message + (IsAdmin() ? "（已提权）" : "（未提权）");
                LastError = why;
                Log(why);
                return false;
            }
        }

        /// <summary>打开系统设置里的某一页，供用户自己操作</summary>
        public static void OpenSettings(string page)
        {
            // The page is appended to the ms-settings URI scheme, so "taskbar" opens
            // ms-settings:taskbar; launch errors are ignored, so callers cannot tell whether the
            // page opened.
            try { Process.Start("ms-settings:" + page); } catch { }
        }

        /// <summary>当前休眠是否已关闭。</summary>
        public static bool HibernateOff()
        {
            // A missing HibernateEnabled value is treated as 1, so only an explicit 0 counts as
            // hibernation being off.
            return RegInt("HKLM", "SYSTEM\\CurrentControlSet\\Control\\Power", "HibernateEnabled", 1) == 0;
        }

        /// <summary>设置休眠开关，并等待写入真正生效后再返回（powercfg 返回后注册表可能仍旧旧值）。</summary>
        public static bool SetHibernate(bool enable)
        {
            // want is the HibernateOff result that means success: enabling expects false,
            // disabling expects true.
            bool want = !enable;
            string outStr = Run("powercfg.exe", enable ? "/h on" : "/h off");
            const int maxWaitMs = 7500;
            int waited = 0;
            // Checks at once, then every 300 ms; with the 7500 ms cap the loop makes 25 checks at
            // waited 0, 300, …, 7200, sleeping about 7.2 seconds in total.
            while (waited < maxWaitMs)
            {
                if (waited > 0) System.Threading.Thread.Sleep(300);
                if (HibernateOff() == want) return true;
                waited += 300;
            }
            // The failure text includes powercfg's trimmed output when there is any; otherwise it
            // suggests a policy block or unsupported hardware.
            string detail = outStr == null ? "" : outStr.Trim();
            LastError = "powercfg " + (enable ? "/h on" : "/h off") + " 未生效（HibernateEnabled 未改变）"
                + (detail.Length > 0 ? "：" + detail : "；可能是系统策略禁用休眠，或该机型不支持休眠");
            Log("休眠设置失败: " + LastError);
            return false;
        }

        /// <summary>UWP 预装包是否已登记——不判断能不能恢复，只看系统里有没有这条记录</summary>
        public static bool PkgRegistered(string name)
        {
            // Scans package subkeys in the current user's AppModel repository; any subkey whose
            // name begins with name (case-insensitive) counts as registered, so a name that
            // prefixes a longer package name matches both.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages"))
                {
                    if (key == null) return false;
                    foreach (string sub in key.GetSubKeyNames())
                        if (sub.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>用 PowerShell 执行 AppX 操作（系统 cmdlet 只吃 PowerShell）。
        /// 失败不静默——输出进日志，调用方能据此决定是否提示。</summary>
        public static string RunPs(string script)
        {
            // Wraps the script in double quotes on the PowerShell command line; callers keep
            // values in single-quoted literals with doubled quotes so the outer quoting stays
            // intact.
            try
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + script + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    // Standard output is read fully, then standard error, and the two are joined;
                    // the combined text is logged with the script and returned.
                    string outStr = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    // Allows up to 90 seconds for the process to exit after its streams close.
                    p.WaitForExit(90000);
                    Log("[PS] " + script + " => " + outStr.Trim());
                    return outStr;
                }
            }
            catch (Exception ex) { LastError = "PowerShell 调用失败：" + ex.Message; Log(LastError); return ""; }
        }

        public static bool RemovePkg(string name)
        {
            // A package with no registration already matches the target state, so this counts as
            // success without running PowerShell.
            if (!PkgRegistered(name)) return true; // 已经没有登记 = 目标状态就是没有
            // Doubling single quotes keeps the name a valid PowerShell single-quoted literal: a'b
            // becomes 'a''b'.
            RunPs("Get-AppxPackage -Name '" + name.Replace("'", "''") + "' | Remove-AppxPackage");
            // 登记同步有滞后——等一下再判
            System.Threading.Thread.Sleep(600);
            // Success is judged by rereading the registration after the pause, not from
            // PowerShell's output.
            return !PkgRegistered(name);
        }

        // ---------------- 可访问性 UI 自动化 ----------------

        /// <summary>用 UI 自动化把某个设置开关关掉。turnOff=true 关、false 开。
        /// 返回：能成功点到开关并确认状态已变。</summary>
        public static bool SetToggleViaUI(string page, string autoId, string nameCn, string nameEn, bool turnOff)
        {
            // Opens the Settings page, waits for its window, finds the switch (scrolling to load
            // it if needed), clicks it at most once, and confirms the new state before returning.
            try
            {
                // Records whether Settings was already running, so the window is closed at the end
                // only when this call opened it.
                bool had = Process.GetProcessesByName("SystemSettings").Length > 0;
                OpenSettings(page);
                // 等设置窗口起来
                AutomationElement win = null;
                // Polls up to 24 times at 250 ms, about 6 seconds, for the Settings window.
                for (int i = 0; i < 24 && win == null; i++)
                {
                    System.Threading.Thread.Sleep(250);
                    win = FindSettingsWindow();
                }
                if (win == null) { Log("UIA: 没找到设置窗口"); return false; }
                bool ok = false;
                // Up to 20 attempts; an attempt that cannot find the switch scrolls and waits 400
                // ms, while one that finds it always ends the loop.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    AutomationElement el = FindToggle(win, autoId, nameCn, nameEn);
                    if (el == null)
                    {
                        // 还没渲染出来 → 页面会按需加载，往下滚动百分之三十五再等
                        try
                        {
                            ScrollPattern sp = (ScrollPattern)win.GetCurrentPattern(ScrollPattern.Pattern);
                            // A horizontal value of -1 leaves that axis alone; the vertical
                            // position grows by 35 points and is capped at 100, so from the top it
                            // goes 35, 70, 100 and stays there.
                            sp.SetScrollPercent(-1, Math.Min(100, sp.Current.VerticalScrollPercent + 35));
                        }
                        catch { }
                        System.Threading.Thread.Sleep(400);
                        continue;
                    }
                    // 开关在折叠区/列表里时可能被虚拟化或滚出可视区 → 先滚进可视区
                    try
                    {
                        // Elements scrolled out of view may be virtualized, so an offscreen switch
                        // is scrolled into view first; errors here are ignored and the toggle is
                        // still tried.
                        if (el.Current.IsOffscreen)
                        {
                            ScrollItemPattern si = (ScrollItemPattern)el.GetCurrentPattern(ScrollItemPattern.Pattern);
                            si.ScrollIntoView();
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                    catch { }
                    // FindToggle only returns elements that support TogglePattern; any exception
                    // from here on is caught by the outer handler and reported through LastError.
                    TogglePattern tp = (TogglePattern)el.GetCurrentPattern(TogglePattern.Pattern);
                    bool isOff = tp.Current.ToggleState == ToggleState.Off;
                    // Already in the wanted state counts as success without clicking.
                    if (isOff == turnOff) { ok = true; break; }
                    tp.Toggle();
                    // Waits 900 ms for the page to apply the change, then rereads the state; a
                    // click that did not take effect returns false rather than being retried.
                    System.Threading.Thread.Sleep(900);
                    bool nowOff = tp.Current.ToggleState == ToggleState.Off;
                    ok = (nowOff == turnOff);
                    Log("UIA[" + (nameCn ?? autoId) + "]: 切换为 "
                        + (nowOff ? "关" : "开") + " 成功=" + ok);
                    break;
                }
                // 设置窗口原本没开的，用完关掉
                if (!had)
                {
                    try { WindowPattern wp = (WindowPattern)win.GetCurrentPattern(WindowPattern.Pattern); wp.Close(); } catch { }
                }
                // Stays false when all 20 attempts ended without finding the switch.
                return ok;
            }
            catch (Exception ex)
            {
                LastError = "UI 自动化失败：" + ex.Message;
                Log(LastError);
                return false;
            }
        }

        /// <summary>任务栏设置里的「小组件」总开关</summary>
        public static bool SetWidgetsViaUI(bool turnOff)
        {
            // The AutomationId is tried first; the Chinese and English labels are the fallback
            // match.
            return SetToggleViaUI("taskbar",
                "SystemSettings_DesktopTaskbar_Da_ToggleSwitch", "小组件", "Widgets", turnOff);
        }

        /// <summary>
        /// Returns the first top-level window titled "设置" or "Settings", or else the first window
        /// with a non-empty name owned by a SystemSettings or ApplicationFrameHost process, in the
        /// order UI Automation lists them.
        /// </summary>
        private static AutomationElement FindSettingsWindow()
        {
            try
            {
                var pids = new HashSet<int>();
                foreach (var p in Process.GetProcessesByName("SystemSettings")) pids.Add(p.Id);
                // 新版设置以 UWP 宿主窗口呈现（进程名 ApplicationFrameHost）
                foreach (var p in Process.GetProcessesByName("ApplicationFrameHost")) pids.Add(p.Id);
                AutomationElement root = AutomationElement.RootElement;
                foreach (AutomationElement win in root.FindAll(TreeScope.Children, Condition.TrueCondition))
                {
                    string nm;
                    int pid;
                    // A window that closes between enumeration and reading its properties throws
                    // and is skipped.
                    try { nm = win.Current.Name; pid = win.Current.ProcessId; }
                    catch { continue; }
                    if (nm == "设置" || nm == "Settings") return win;
                    if (nm.Length > 0 && pids.Contains(pid)) return win;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the AutomationId first and accepts that hit only if it supports TogglePattern;
        /// otherwise scans every descendant for an exact match with either label.
        /// </summary>
        private static AutomationElement FindToggle(AutomationElement win, string autoId, string nameCn, string nameEn)
        {
            try
            {
                if (autoId != null && autoId.Length > 0)
                {
                    var cond = new PropertyCondition(AutomationElement.AutomationIdProperty, autoId);
                    AutomationElement hit = win.FindFirst(TreeScope.Descendants, cond);
                    if (hit != null) { object p; if (hit.TryGetCurrentPattern(TogglePattern.Pattern, out p)) return hit; }
                }
                AutomationElementCollection all = win.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                foreach (AutomationElement e in all)
                {
                    string nm;
                    try { nm = e.Current.Name; } catch { continue; }
                    if (nm != nameCn && nm != nameEn) continue;
                    // 须支持开关模式，且是按钮控件或 ToggleSwitch
                    object tp;
                    // A name match must support TogglePattern and be a Button or of class
                    // ToggleSwitch; if reading those properties throws, the element is accepted
                    // anyway.
                    if (e.TryGetCurrentPattern(TogglePattern.Pattern, out tp))
                    {
                        try
                        {
                            if (e.Current.ControlType != ControlType.Button
                                && e.Current.ClassName != "ToggleSwitch") continue;
                        }
                        catch { }
                        return e;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Already registered counts as success; otherwise it re-registers the app from its files
        /// left on disk and rechecks the registration.
        /// </summary>
        public static bool RestorePkg(string name)
        {
            if (PkgRegistered(name)) return true;
            // Among folders named name_*, the one whose name sorts last in text order is taken,
            // and its AppxManifest.xml is registered; when no folder matches, nothing is run.
            RunPs("$d=Get-ChildItem 'C:\\Program Files\\WindowsApps' -Directory -Filter '" + name.Replace("'", "''")
                + "_*' -ErrorAction SilentlyContinue | Sort-Object Name -Descending | Select-Object -First 1; "
                + "if($d){Add-AppxPackage -Register (Join-Path $d.FullName 'AppxManifest.xml') -DisableDevelopmentMode}");
            System.Threading.Thread.Sleep(600);
            return PkgRegistered(name);
        }

        /// <summary>重启资源管理器（任务栏/左下角元素即时刷新）。先杀、等退出、再拉起。</summary>
        public static void RestartExplorer()
        {
            // Force-kills every explorer.exe, pauses 900 ms so the old shell is gone, then starts
            // a new one; errors are ignored.
            try
            {
                Run("taskkill.exe", "/f /im explorer.exe");
                System.Threading.Thread.Sleep(900);
                Process.Start("explorer.exe");
            }
            catch { }
        }

        /// <summary>删注册表值（用于一键恢复——恢复系统默认行为）。成功 true。</summary>
        public static bool TryDelInt(string hive, string path, string name)
        {
            // Removes the value so the system falls back to its default; a missing key or missing
            // value both count as success.
            try
            {
                using (var key = Root(hive).OpenSubKey(path, true))
                {
                    if (key == null) return true;        // 键不存在 = 已是默认
                    key.DeleteValue(name, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                string why = "删 " + hive + "\\" + path + "  [" + name + "] 失败："
                    + ex.GetType().Name + " " + ex.Message;
                LastError = why;
                Log(why);
                return false;
            }
        }

        /// <summary>服务启动类型 → Start 注册表值</summary>
        public static int SvcStartValue(string mode)
        {
            // Maps sc.exe mode names to Start values; any other string, including "auto",
            // "delayed-auto" or a typo, gives 2.
            if (mode == "disabled") return 4;
            if (mode == "manual") return 3;
            return 2; // auto / delayed-auto
        }

        // sc.exe 在系统拒绝修改某服务（受保护服务或权限不够）时打印的访问被拒绝信息
        private const string AccessDeniedCn = "拒绝访问";
        private const string AccessDeniedEn = "Access is denied";

        /// <summary>
        /// Reduces sc.exe output to one reason: the access-denied text in either language if
        /// present, else the last non-empty line not starting with "[SC]". For lines "[SC] …
        /// FAILED", "", "message\r", it returns "message".
        /// </summary>
        private static string ScReason(string output)
        {
            if (string.IsNullOrEmpty(output)) return "";
            if (output.IndexOf(AccessDeniedCn, StringComparison.Ordinal) >= 0) return "系统拒绝修改该服务（受保护服务或权限不足）";
            if (output.IndexOf(AccessDeniedEn, StringComparison.OrdinalIgnoreCase) >= 0) return AccessDeniedEn;
            string[] parts = output.Split('\n');
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                string p = parts[i].Trim();
                if (p.Length > 0 && !p.StartsWith("[SC]")) return p;
            }
            return "";
        }

        /// <summary>设置服务类型；若该服务在跑则一起停/起。返回是否最终生效。</summary>
        public static bool SetSvc(string name, string mode, bool restart)
        {
            // Tries sc.exe first, falls back to writing the Start value directly, and judges
            // success only by rereading Start.
            LastError = "";
            int want = SvcStartValue(mode);
            string keyPath = "SYSTEM\\CurrentControlSet\\Services\\" + name;
            // When disabling with restart, the service is stopped before its start mode changes.
            if (restart && want == 4) Run("sc.exe", "stop \"" + name + "\"");

            // sc.exe requires the space after "start=", so the mode follows as a separate token.
            string scOut = Run("sc.exe", "config \"" + name + "\" start= " + mode);
            // The registry fallback is used only when sc.exe did not leave the wanted Start value.
            if (SvcStart(name) != want)
            {
                SetInt("HKLM", keyPath, "Start", want);
                // DelayedAutostart is 1 only for "delayed-auto"; any other mode that maps to 2
                // clears it.
                if (want == 2) SetInt("HKLM", keyPath, "DelayedAutostart", mode == "delayed-auto" ? 1 : 0);
                if (SvcStart(name) != want)
                {
                    // The sc.exe output from the first attempt explains the failure; without a
                    // recognizable reason a generic registry-denied message is used.
                    string reason = ScReason(scOut);
                    LastError = reason.Length > 0 ? reason : "注册表写入被拒绝";
                    return false;
                }
                // The service is stopped again after a fallback write when disabling with restart.
                if (restart && want == 4) Run("sc.exe", "stop \"" + name + "\"");
            }
            else if (want == 2)
            {
                // Even when sc.exe succeeded, the delayed flag is written so that plain auto
                // clears an earlier delayed setting.
                SetInt("HKLM", keyPath, "DelayedAutostart", mode == "delayed-auto" ? 1 : 0);
            }
            // The start command's result is ignored; the return value reflects only the Start
            // value.
            if (restart && want != 4) Run("sc.exe", "start \"" + name + "\"");
            return SvcStart(name) == want;
        }

        // ---------------- 文件统计 ----------------
        public static long DirSize(string path, out int files)
        {
            // Sums file sizes under path recursively and counts files; a missing folder gives 0,
            // and an error while enumerating stops the walk and returns the partial totals.
            files = 0;
            long total = 0;
            try
            {
                if (!Directory.Exists(path)) return 0;
                var di = new DirectoryInfo(path);
                foreach (FileInfo fi in di.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try { total += fi.Length; files++; } catch { }
                }
            }
            catch { }
            return total;
        }

        public static string Fmt(long bytes)
        {
            // Picks the largest unit the value reaches: 5,242,880 bytes gives "5.0 MB", and 1,536
            // bytes gives "2 KB" because the KB format rounds to a whole number.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.00") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " B";
        }

        // ---------------- 系统信息 ----------------
        public static void Mem(out double usedPct, out ulong total, out ulong avail)
        {
            // dwLength must be set before the call; dwMemoryLoad is a whole percentage from 0 to
            // 100.
            var m = new MEMORYSTATUSEX();
            m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            GlobalMemoryStatusEx(ref m);
            usedPct = m.dwMemoryLoad;
            total = m.ullTotalPhys;
            avail = m.ullAvailPhys;
        }

        public static string CpuName()
        {
            // Reads the first processor's name string, with a fixed text when it is missing.
            string s = RegStr("HKLM", "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0",
                "ProcessorNameString", "未知处理器");
            // Replaces each pair of spaces once, then strips " Processor" and " CPU", so "X 8-Core
            // Processor" becomes "X 8-Core".
            s = s.Trim().Replace("  ", " ");
            s = s.Replace(" Processor", "").Replace(" CPU", "");
            return s;
        }

        public static string GpuName()
        {
            // 收集物理显卡；集显+独显并存时两个都列出来
            try
            {
                // Adapter names are kept in query order without duplicates and joined with " + ",
                // so adapters A and B give "A + B".
                var names = new List<string>();
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = Convert.ToString(o["Name"]);
                        if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
                    }
                return names.Count == 0 ? "未知显卡" : string.Join(" + ", names.ToArray());
            }
            catch { }
            return "未知显卡";
        }

        // 使用 Microsoft.VisualBasic.Devices.ComputerInfo 获取精确的 Windows 名称和版本号
        public static string OsName()
        {
            // When DisplayVersion is missing, the result ends with a trailing space.
            string dv = RegStr("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion", "");
            string os = "Windows";
            try
            {
                os = new ComputerInfo().OSFullName;
            }
            catch { }
            // Strips the "Microsoft " prefix from the full OS name and appends DisplayVersion, or
            // keeps "Windows" if ComputerInfo throws.
            return os.Replace("Microsoft ", "").Trim() + " " + dv;
        }

        // 使用注册表获取完整系统构建号 (例如 26200.7623)
        public static string OsBuild()
        {
            string b = RegStr("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", "");
            string ubr = RegStr("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "UBR", "0");
            // A missing UBR defaults to "0", so the result ends in ".0"; a missing CurrentBuild
            // leaves it starting with the dot.
            return b + "." + ubr;
        }

        // 获取内存型号 (DDR4/DDR5/DDR3)、频率(MHz)和总容量(GB)
        public static string RamInfo()
        {
            // Returns the cached text on later calls, including a cached failure.
            if (ramCache != null) return ramCache;
            try
            {
                int count = 0;
                long total = 0;
                int maxSpeed = 0;
                int type = 0;
                using (var s = new ManagementObjectSearcher("SELECT Capacity,Speed,ConfiguredClockSpeed,SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // Capacities are summed over all modules, the speed is the highest found,
                        // and the memory type comes from the last module read.
                        count++;
                        total += Convert.ToInt64(o["Capacity"]);
                        int spd = 0;
                        try { spd = Convert.ToInt32(o["ConfiguredClockSpeed"]); } catch { }
                        // ConfiguredClockSpeed is preferred, and Speed is used only when it is
                        // missing or not positive.
                        if (spd <= 0) try { spd = Convert.ToInt32(o["Speed"]); } catch { }
                        if (spd > maxSpeed) maxSpeed = spd;
                        try { type = Convert.ToInt32(o["SMBIOSMemoryType"]); } catch { }
                    }
                }
                string tp = "";
                // Codes other than these three leave the type prefix empty.
                if (type == 26) tp = "DDR4 ";
                else if (type == 34) tp = "DDR5 ";
                else if (type == 24) tp = "DDR3 ";
                string speed = maxSpeed > 0 ? maxSpeed + "" : "";
                // The total is divided down to whole GB, dropping any remainder: two 8 GB DDR5
                // modules at 4800 give "DDR5 4800  16GB ×2".
                ramCache = tp + speed + "  " + (total / (1024L * 1024 * 1024)) + "GB ×" + count;
            }
            catch
            {
                ramCache = "读取失败";
            }
            return ramCache;
        }

        // 按系统构建号判断 Win11（22000+）；CurrentBuildNumber 是字符串，走 TryParse 避免抛异常。
        // 注册表取不到时才退回 OSVersion.Version.Build。
        public static bool IsWin11
        {
            get
            {
                // The registry build number is used when it parses to a positive value; only
                // otherwise does the check fall back to Environment.OSVersion.
                if (ForceWin10) return false;
                int bn = 0;
                string s = RegStr("HKLM", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "");
                if (int.TryParse(s, out bn) && bn > 0) return bn >= 22000;
                return Environment.OSVersion.Version.Build >= 22000;
            }
        }

        public static string ActivePowerPlan()
        {
            // The name in powercfg's output appears in parentheses after the scheme GUID; the
            // first parenthesized text is taken, and empty output from a failed run gives the
            // fixed unknown-plan text.
            string outStr = Run("powercfg.exe", "/getactivescheme");
            Match m = Regex.Match(outStr, @"\(([^)]*)\)");
            if (m.Success) return m.Groups[1].Value.Trim();
            return "未知方案";
        }
    }
}
