/*
 * STAND-IN for UI Automation (UIAutomationClient and UIAutomationTypes), which Mono lacks. Only
 * the members SwiftTune's Sys calls. The desktop root holds one Settings window (设置) with the
 * taskbar page's 小组件 switch (AutomationId SystemSettings_DesktopTaskbar_Da_ToggleSwitch);
 * the switch's state is TaskbarDa under HKCU Explorer\Advanced, where Windows keeps it (missing
 * = on), so toggling it writes that value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }
    public enum ToggleState { Off, On, Indeterminate }

    public class AutomationIdentifier { internal AutomationIdentifier() { } }
    public class AutomationProperty : AutomationIdentifier { }
    public class AutomationPattern : AutomationIdentifier { }

    public class ControlType
    {
        public static readonly ControlType Button = new ControlType(), Window = new ControlType(), Pane = new ControlType();
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
        internal virtual bool Matches(AutomationElement e) { return true; }
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty property; readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement e)
        {
            return property == AutomationElement.AutomationIdProperty && Equals(e.AutomationId, value);
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> items;
        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class AutomationElement
    {
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty();

        public struct AutomationElementInformation
        {
            internal AutomationElement e;
            public string Name { get { return e.name; } }
            public int ProcessId { get { return e.pid; } }
            public bool IsOffscreen { get { return false; } }
            public ControlType ControlType { get { return e.type; } }
            public string ClassName { get { return e.cls; } }
        }

        internal string AutomationId;
        string name, cls; int pid; ControlType type;
        List<AutomationElement> children = new List<AutomationElement>();

        AutomationElement(string id, string name, string cls, ControlType type, params AutomationElement[] kids)
        {
            AutomationId = id; this.name = name; this.cls = cls; this.type = type; pid = 4242;
            children.AddRange(kids);
        }

        public static AutomationElement RootElement
        {
            get
            {
                var toggle = new AutomationElement("SystemSettings_DesktopTaskbar_Da_ToggleSwitch", "小组件", "ToggleSwitch", ControlType.Button);
                var settings = new AutomationElement("", "设置", "ApplicationFrameWindow", ControlType.Window,
                    new AutomationElement("", "任务栏项", "", ControlType.Pane, toggle));
                return new AutomationElement("", "桌面 1", "#32769", ControlType.Pane, settings);
            }
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation { e = this }; } }

        void Walk(TreeScope scope, Condition c, List<AutomationElement> into)
        {
            foreach (AutomationElement k in children)
            {
                if (c.Matches(k)) into.Add(k);
                if (scope == TreeScope.Descendants) k.Walk(scope, c, into);
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var l = new List<AutomationElement>(); Walk(scope, condition, l);
            return new AutomationElementCollection(l);
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            var l = new List<AutomationElement>(); Walk(scope, condition, l);
            return l.Count > 0 ? l[0] : null;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            if (pattern == TogglePattern.Pattern && cls == "ToggleSwitch") patternObject = new TogglePattern();
            else if (pattern == WindowPattern.Pattern && type == ControlType.Window) patternObject = new WindowPattern();
            return patternObject != null;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object p;
            if (!TryGetCurrentPattern(pattern, out p)) throw new InvalidOperationException("不支持该模式");
            return p;
        }
    }

    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        const string Advanced = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";

        public struct TogglePatternInformation
        {
            public ToggleState ToggleState
            {
                get
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(Advanced))
                        return k != null && Convert.ToInt32(k.GetValue("TaskbarDa", 1)) == 0 ? ToggleState.Off : ToggleState.On;
                }
            }
        }

        public TogglePatternInformation Current { get { return new TogglePatternInformation(); } }

        public void Toggle()
        {
            int now = Current.ToggleState == ToggleState.Off ? 1 : 0;
            using (var k = Registry.CurrentUser.CreateSubKey(Advanced)) k.SetValue("TaskbarDa", now, RegistryValueKind.DWord);
        }
    }

    public class ScrollPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public struct ScrollPatternInformation { public double VerticalScrollPercent { get { return 0; } } }
        public ScrollPatternInformation Current { get { return new ScrollPatternInformation(); } }
        public void SetScrollPercent(double horizontalPercent, double verticalPercent) { }
    }

    public class ScrollItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public void ScrollIntoView() { }
    }

    public class WindowPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public void Close() { }
    }
}
