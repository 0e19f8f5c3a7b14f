using System.Windows.Forms;
using NUnit.Framework;
using SwiftTune;

public class StartTests
{
    [Test]
    public void MainFormOpensOnThePageTheArgumentNames()
    {
        Assert.AreEqual(3, Program.StartPage(new[] { "--scrollend", "3" }));
        Assert.AreEqual(0, Program.StartPage(new string[0]));
        using (var f = new MainForm(Program.StartPage(new[] { "1" })))
        {
            f.Show();
            Application.DoEvents();
            Assert.IsTrue(f.Power.Visible);
            Assert.IsFalse(f.Overview.Visible);
        }
    }
}
