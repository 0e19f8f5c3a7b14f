/* Test helpers: seed Mono's registry and the stand-ins' state folder, find a tweak, read the status bar,
   reach a page's private fields and buttons, wait while the window pumps, answer the next dialog. */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SwiftTune;

static class Seed
{
    public static void Dword(RegistryKey root, string path, string name, int value)
    {
        using (var k = root.CreateSubKey(path)) k.SetValue(name, value, RegistryValueKind.DWord);
    }

    public static void File(string pathInState, string text)
    {
        string p = Path.Combine(TestEnv.State, pathInState);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        System.IO.File.WriteAllText(p, text);
    }

    public static Tweak Tweak(string name)
    {
        foreach (Tweak t in SwiftTune.Tweak.All) if (t.Name == name) return t;
        return null;
    }

    public static string Status(MainForm f)
    {
        var l = (Label)typeof(MainForm).GetField("lblStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        return l.Text.Trim();
    }

    public static object Get(object o, string field)
    {
        return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Click(Control root, string text)
    {
        Button b = Find<Button>(root, delegate(Button x) { return x.Text == text; });
        b.PerformClick();
    }

    public static T Find<T>(Control root, Predicate<T> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            T t = c as T;
            if (t != null && match(t)) return t;
            t = Find<T>(c, match);
            if (t != null) return t;
        }
        return null;
    }

    public static void Until(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        Assert.IsTrue(done());
    }

    /// <summary>Closes the next dialog that opens over the main window with the given answer.</summary>
    public static void Answer(DialogResult r)
    {
        var t = new Timer { Interval = 200 };
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (!(f is MainForm)) { t.Stop(); f.DialogResult = r; return; }
        };
        t.Start();
    }
}
