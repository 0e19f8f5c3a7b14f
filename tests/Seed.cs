/* Test helpers: seed Mono's registry and the stand-ins' state folder, find a tweak, read the status bar. */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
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
}
