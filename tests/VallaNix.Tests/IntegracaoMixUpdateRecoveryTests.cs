/*
 * Tests the update recovery marker. Begin writes a local control key and an "updating" state file
 * under a root. Complete followed by Dispose deletes the state file, while Dispose alone turns the
 * state into "recovery_required". An existing key of 32 characters is left as it is, a
 * 31-character key is replaced, and a blank root is rejected.
 */
using System.Text.Json;

namespace VallaNix.Tests;

public class IntegracaoMixUpdateRecoveryTests
{
    /// <summary>
    /// Each test gets its own directory under the temp path, not yet created, so the tests never
    /// share key or state files.
    /// </summary>
    private static string NewRoot() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    private static JsonElement ReadState(string root) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(root, IntegracaoMixUpdateRecovery.StateFileName))).RootElement;

    [Fact]
    public void BeginWritesKeyAndUpdatingStateAndCompleteRemovesIt()
    {
        var root = NewRoot();
        var recovery = IntegracaoMixUpdateRecovery.Begin(root, "2.4.0", new[] { "tunnel", "Engine", " ", "ENGINE", "agent" });

        var key = File.ReadAllText(Path.Combine(root, IntegracaoMixUpdateRecovery.LocalControlKeyFileName));
        // The new key is 64 uppercase hex digits, which is 32 bytes written in hex.
        Assert.Matches("^[0-9A-F]{64}$", key);
        var state = ReadState(root);
        Assert.Equal("updating", state.GetProperty("status").GetString());
        Assert.Equal("2.4.0", state.GetProperty("targetVersion").GetString());
        // The blank entry is dropped, and "ENGINE" collapses into the first-seen "Engine" as a
        // case-insensitive duplicate. The rest is sorted without regard to case, so "agent" comes
        // before "Engine".
        Assert.Equal(new[] { "agent", "Engine", "tunnel" }, state.GetProperty("affectedProducts").EnumerateArray().Select(p => p.GetString()));

        recovery.Complete();
        recovery.Dispose();
        Assert.False(File.Exists(Path.Combine(root, IntegracaoMixUpdateRecovery.StateFileName)));
    }

    [Fact]
    public void DisposeWithoutCompleteLeavesRecoveryRequired()
    {
        var root = NewRoot();
        using (IntegracaoMixUpdateRecovery.Begin(root, "2.4.0", new[] { "Engine" })) { }

        var state = ReadState(root);
        Assert.Equal("recovery_required", state.GetProperty("status").GetString());
        // A marker left without Complete lists no affected products, even though "Engine" was
        // passed to Begin.
        Assert.Equal(0, state.GetProperty("affectedProducts").GetArrayLength());
    }

    [Fact]
    public void KeyOfThirtyTwoCharactersIsKeptAndShorterReplaced()
    {
        var root = NewRoot();
        Directory.CreateDirectory(root);
        var keyPath = Path.Combine(root, IntegracaoMixUpdateRecovery.LocalControlKeyFileName);
        var kept = new string('k', 32);
        // Padding and a trailing newline around the key do not stop it from being kept, and the
        // file is not rewritten.
        File.WriteAllText(keyPath, $"  {kept}\n");
        IntegracaoMixUpdateRecovery.EnsureLocalControlKey(root);
        Assert.Equal($"  {kept}\n", File.ReadAllText(keyPath));

        File.WriteAllText(keyPath, new string('k', 31));
        IntegracaoMixUpdateRecovery.EnsureLocalControlKey(root);
        Assert.Matches("^[0-9A-F]{64}$", File.ReadAllText(keyPath));
    }

    [Fact]
    public void BlankRootThrows()
    {
        Assert.Throws<ArgumentException>(() => IntegracaoMixUpdateRecovery.Begin(" ", "2.4.0", Array.Empty<string>()));
    }
}
