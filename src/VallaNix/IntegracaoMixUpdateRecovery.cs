/*
 * Marks a local backend directory as mid-update, so that an interrupted update leaves a detectable
 * marker, and makes sure a local control key file exists. Begin ensures the directory and key,
 * writes an "updating" state file, and returns a scope object. The caller must then call Complete,
 * which deletes the state file, or Fail, which rewrites it as "recovery_required". Disposing
 * without either counts as a failure, so a using block leaves the recovery marker on any early
 * exit. Key and state are written under a unique temp name and then moved over the target.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace VallaNix;

public sealed class IntegracaoMixUpdateRecovery : IDisposable
{
    public const string LocalControlKeyFileName = "local-control-api-key.txt";

    public const string StateFileName = "update-state.json";
    private readonly string _backendRoot;
    /// <summary>
    /// Set by both Complete and Fail, so Dispose does nothing after an explicit outcome.
    /// </summary>
    private bool _completed;

    private IntegracaoMixUpdateRecovery(string backendRoot)
    {
        _backendRoot = backendRoot;
    }

    public static IntegracaoMixUpdateRecovery Begin(string backendRoot, string version, IEnumerable<string> products)
    {
        if (string.IsNullOrWhiteSpace(backendRoot))
            throw new ArgumentException("A raiz local do IntegracaoMix e obrigatoria.", nameof(backendRoot));
        Directory.CreateDirectory(backendRoot);
        // The key is ensured before the state file is written. If key creation throws, no
        // "updating" marker is left behind.
        EnsureLocalControlKey(backendRoot);
        WriteState(
            backendRoot,
            "updating",
            "Atualizando componentes locais do IntegracaoMix.",
            version,
            products);
        return new IntegracaoMixUpdateRecovery(backendRoot);
    }

    public static void EnsureLocalControlKey(string backendRoot)
    {
        var keyPath = Path.Combine(backendRoot, LocalControlKeyFileName);
        var existing = File.Exists(keyPath) ? File.ReadAllText(keyPath).Trim() : string.Empty;
        // An existing key is reused only if it is at least 32 characters after trimming. Anything
        // shorter, including an empty or missing file, is replaced.
        if (existing.Length >= 32) return;
        var temp = keyPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // 32 random bytes give a 64-character hex key, which passes the length check above on
            // later calls.
            File.WriteAllText(
                temp,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            File.Move(temp, keyPath, overwrite: true);
            // Access rules are applied to the final file after the move, not to the temp file.
            ProtectNewKey(keyPath);
        }
        finally
        {
            // The temp file survives only if the write or the move threw. Deleting it here keeps
            // stray temp files from piling up.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Removing the state file is what signals a successful update; no "done" status is written.
    /// </summary>
    public void Complete()
    {
        var statePath = Path.Combine(_backendRoot, StateFileName);
        if (File.Exists(statePath))
            File.Delete(statePath);
        _completed = true;
    }

    public void Fail(Exception error)
    {
        WriteState(
            _backendRoot,
            "recovery_required",
            "A atualizacao local foi interrompida. Execute o reparo do IntegracaoMix antes de usar operacoes fiscais.",
            string.Empty,
            Array.Empty<string>());
        _completed = true;
    }

    public void Dispose()
    {
        // This is reached only if neither Complete nor Fail ran, so an exception thrown inside the
        // using block records recovery_required.
        if (!_completed)
            Fail(new InvalidOperationException("Atualizacao interrompida antes da confirmacao."));
    }

    private static void WriteState(
        string backendRoot,
        string status,
        string message,
        string version,
        IEnumerable<string> products)
    {
        // Products are trimmed of blanks, de-duplicated and sorted case-insensitively. For
        // example, ["b", "A", "a", " "] becomes ["A", "b"], keeping the first spelling seen of
        // each name.
        var value = new
        {
            schemaVersion = 1,
            status,
            message,
            targetVersion = version,
            updatedAt = DateTimeOffset.UtcNow,
            affectedProducts = products
                .Where(product => !string.IsNullOrWhiteSpace(product))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(product => product, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
        var path = Path.Combine(backendRoot, StateFileName);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            // Moving a fully written temp file over the target means readers never see a
            // half-written state file.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    private static void ProtectNewKey(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        var security = new FileSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var interactiveUsersForDpapi = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
        // Inherited rules are cut off, so only the three rules added below apply to the key file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            system, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        // Interactive users get read access only, while System and Administrators get full
        // control.
        security.AddAccessRule(new FileSystemAccessRule(
            interactiveUsersForDpapi,
            FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
            AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
