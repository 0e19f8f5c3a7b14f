/*
 * Runs before every test: gives the whole run a fresh state folder of its own (Mono's registry,
 * the stand-in tools' files, the opened-URL file) and puts stubs/bin first on PATH, as start.sh
 * does, so the tests never touch the user's machine state.
 */
using System;
using System.IO;
using NUnit.Framework;

[SetUpFixture]
public class TestEnv
{
    public static string State;

    [OneTimeSetUp]
    public void Setup()
    {
        State = Path.Combine(Path.GetTempPath(), "swifttune-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(State);
        string root = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));
        Environment.SetEnvironmentVariable("SWIFTTUNE_STATE", State);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(State, "registry"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    [OneTimeTearDown]
    public void TearDown() { try { Directory.Delete(State, true); } catch { } }
}
