using System.Security.Cryptography;
using System.Text;
using GalnoTec.ServerClient;

namespace GalnoTec.Security.Windows;

/// <summary>
/// Keeps one token per name in a file under the user's local application data, protected with
/// DPAPI for the current user, so another account on the machine cannot read it.
/// </summary>
public sealed class WindowsAccessTokenStore : IAccessTokenStore
{
    private readonly string path;
    private readonly byte[] entropy;

    public WindowsAccessTokenStore(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "GalnoTec",
            "tokens",
            name + ".bin");
        entropy = Encoding.UTF8.GetBytes("GalnoTec.AccessToken:" + name);
    }

    /// <summary>
    /// Null when nothing is stored under this name.
    /// </summary>
    public async ValueTask<string?> GetAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A null token removes the stored one.
    /// </summary>
    public async ValueTask SetAsync(string? token, CancellationToken cancellationToken = default)
    {
        if (token is null)
        {
            File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), entropy, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(path, protectedBytes, cancellationToken).ConfigureAwait(false);
    }
}
