/*
 * One reversible system optimisation. Get reads the live state from the system each time (true =
 * the optimisation is on); Set(true) applies it and Set(false) puts the Windows default back,
 * returning whether it took effect. All holds the 29 items of the 优化开关 page; the recommended
 * ones are what 一键优化 and 恢复默认 on the overview change. Registry items restore by deleting
 * the value where a missing value is the default, and by writing the default number otherwise.
 */
using System;
using System.Collections.Generic;

namespace SwiftTune
{
    internal class Tweak
    {
        public string Name, Desc;
        public bool Recommended;
        Func<bool> get;
        Func<bool, bool> set;

        public Tweak(string name, string desc, bool recommended, Func<bool> get, Func<bool, bool> set)
        {
            Name = name; Desc = desc; Recommended = recommended; this.get = get; this.set = set;
        }

        public bool Get() { return get(); }
        public bool Set(bool on) { return set(on); }

        public static List<Tweak> All = Build();

        /// <summary>DWORD 策略项：开启写 onVal，还原删除该值。</summary>
        static Tweak Reg(string name, string desc, bool rec, string hive, string path, string value, int onVal)
        {
            return new Tweak(name, desc, rec,
                delegate { return Sys.RegInt(hive, path, value, int.MinValue) == onVal; },
                delegate (bool on) { return on ? Sys.TrySetInt(hive, path, value, onVal) : Sys.TryDelInt(hive, path, value); });
        }

        /// <summary>DWORD 项：开启写 onVal，还原写回 Windows 默认值 defVal。</summary>
        static Tweak RegDef(string name, string desc, bool rec, string hive, string path, string value, int onVal, int defVal)
        {
            return new Tweak(name, desc, rec,
                delegate { return Sys.RegInt(hive, path, value, defVal) == onVal; },
                delegate (bool on) { return Sys.SetInt(hive, path, value, on ? onVal : defVal); });
        }

        /// <summary>服务项：开启为禁用，还原为 Windows 默认启动类型 defMode。</summary>
        static Tweak Svc(string name, string desc, bool rec, string svc, string defMode)
        {
            return new Tweak(name, desc, rec,
                delegate { return Sys.SvcStart(svc) == 4; },
                delegate (bool on) { return Sys.SetSvc(svc, on ? "disabled" : defMode, true); });
        }

        /// <summary>预装应用：开启为卸载，还原为从磁盘上的安装文件重新登记。</summary>
        static Tweak Pkg(string name, string desc, string pkg)
        {
            return new Tweak(name, desc, false,
                delegate { return !Sys.PkgRegistered(pkg); },
                delegate (bool on) { return on ? Sys.RemovePkg(pkg) : Sys.RestorePkg(pkg); });
        }

        static List<Tweak> Build()
        {
            const string Mouse = "Control Panel\\Mouse";
            const string Sticky = "Control Panel\\Accessibility\\StickyKeys";
            const string Profile = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile";
            const string Cdm = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager";
            const string Advanced = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";
            const string Feeds = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Feeds";
            var l = new List<Tweak>();
            l.Add(Reg("关闭遥测数据收集", "组策略 AllowTelemetry=0，减少诊断数据上传", true, "HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection", "AllowTelemetry", 0));
            l.Add(Reg("关闭游戏后台录制", "GameDVR 后台录制占用显卡与磁盘，关闭可提升帧数", true, "HKCU", "System\\GameConfigStore", "GameDVR_Enabled", 0));
            l.Add(Reg("关闭游戏截图录制", "关闭 Xbox Game Bar 的屏幕捕获", true, "HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", 0));
            l.Add(new Tweak("关闭鼠标加速", "关闭「提高指针精确度」，指针移动与手的位移一致", true,
                delegate { return Sys.RegStr("HKCU", Mouse, "MouseSpeed", "1") == "0"; },
                delegate (bool on) {
                    return Sys.SetStr("HKCU", Mouse, "MouseSpeed", on ? "0" : "1")
                        & Sys.SetStr("HKCU", Mouse, "MouseThreshold1", on ? "0" : "6")
                        & Sys.SetStr("HKCU", Mouse, "MouseThreshold2", on ? "0" : "10");
                }));
            l.Add(Reg("释放 QoS 保留带宽", "系统默认为 QoS 保留 20% 带宽，设为 0 全部可用", true, "HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\Psched", "NonBestEffortLimit", 0));
            l.Add(Reg("关闭广告 ID", "应用不再按广告 ID 推送个性化广告", true, "HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo", "Enabled", 0));
            l.Add(Reg("关闭活动历史上传", "不把活动历史（时间线）上传到云端", true, "HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\System", "PublishUserActivities", 0));
            l.Add(Reg("关闭定制体验", "不根据诊断数据推送提示与推荐", true, "HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0));
            l.Add(Reg("关闭反馈请求", "Windows 不再弹出反馈调查", true, "HKCU", "SOFTWARE\\Microsoft\\Siuf\\Rules", "NumberOfSIUFInPeriod", 0));
            l.Add(Reg("关闭错误报告上传", "程序崩溃时不再向微软发送错误报告", true, "HKLM", "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting", "Disabled", 1));
            l.Add(Reg("开启硬件加速 GPU 计划", "由显卡自行调度显存，降低延迟（需重启，需 WDDM 2.7 显卡）", true, "HKLM", "SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers", "HwSchMode", 2));
            l.Add(RegDef("取消网络节流", "多媒体播放时不再限制网络包处理速率", true, "HKLM", Profile, "NetworkThrottlingIndex", -1, 10));
            l.Add(RegDef("前台程序优先", "不再为后台多媒体任务保留 20% CPU", true, "HKLM", Profile, "SystemResponsiveness", 0, 20));
            l.Add(Svc("停用遥测服务", "DiagTrack（已连接的用户体验和遥测）", true, "DiagTrack", "auto"));
            l.Add(Svc("停用 WAP 推送服务", "dmwappushservice，遥测数据的路由服务", true, "dmwappushservice", "manual"));
            l.Add(Reg("关闭开始菜单建议", "开始菜单不再显示推荐应用", true, "HKCU", Cdm, "SystemPaneSuggestionsEnabled", 0));
            l.Add(Reg("关闭传递优化", "更新不再通过 P2P 上传给其他电脑", true, "HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization", "DODownloadMode", 0));
            l.Add(new Tweak("关闭粘滞键快捷键", "连按五次 Shift 不再弹出粘滞键提示", true,
                delegate { return Sys.RegStr("HKCU", Sticky, "Flags", "510") == "506"; },
                delegate (bool on) { return Sys.SetStr("HKCU", Sticky, "Flags", on ? "506" : "510"); }));
            l.Add(Reg("关闭 Cortana", "组策略禁止 Cortana", false, "HKLM", "SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", "AllowCortana", 0));
            l.Add(Reg("搜索框不显示网络结果", "开始菜单搜索只搜本机", false, "HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Search", "BingSearchEnabled", 0));
            l.Add(Svc("停用搜索索引", "WSearch，关闭后文件搜索变慢", false, "WSearch", "delayed-auto"));
            l.Add(Svc("停用 SysMain", "SysMain（超级预读），固态硬盘上作用不大", false, "SysMain", "auto"));
            l.Add(Svc("停用传真服务", "Fax，不用传真机可关闭", false, "Fax", "manual"));
            l.Add(new Tweak("关闭休眠", "删除与内存同样大的 hiberfil.sys，同时关闭快速启动", false,
                delegate { return Sys.HibernateOff(); },
                delegate (bool on) { return Sys.SetHibernate(!on); }));
            l.Add(new Tweak("关闭任务栏小组件", "Win11 为小组件，Win10 为资讯和兴趣", false,
                delegate {
                    return Sys.IsWin11 ? Sys.RegInt("HKCU", Advanced, "TaskbarDa", 1) == 0
                        : Sys.RegInt("HKCU", Feeds, "ShellFeedsTaskbarViewMode", 0) == 2;
                },
                delegate (bool on) {
                    if (Sys.IsWin11) return Sys.SetWidgetsViaUI(on);
                    if (on) return Sys.SetInt("HKCU", Feeds, "ShellFeedsTaskbarViewMode", 2);
                    Sys.DelValue("HKCU", Feeds, "ShellFeedsTaskbarViewMode");
                    return true;
                }));
            l.Add(Pkg("卸载资讯", "预装应用 Microsoft 资讯，可随时恢复", "Microsoft.BingNews"));
            l.Add(Pkg("卸载获取帮助", "预装应用 获取帮助，可随时恢复", "Microsoft.GetHelp"));
            l.Add(Pkg("卸载纸牌合集", "预装应用 Microsoft Solitaire Collection，可随时恢复", "Microsoft.MicrosoftSolitaireCollection"));
            l.Add(new Tweak("显示文件扩展名", "资源管理器显示 .exe、.txt 等扩展名（会重启资源管理器）", false,
                delegate { return Sys.RegInt("HKCU", Advanced, "HideFileExt", 1) == 0; },
                delegate (bool on) {
                    bool ok = Sys.SetInt("HKCU", Advanced, "HideFileExt", on ? 0 : 1);
                    Sys.RestartExplorer();
                    return ok;
                }));
            return l;
        }
    }
}
