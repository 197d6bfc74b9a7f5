using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroVio;

/// <summary>
/// The signed-in session's values, one file per user, protected with DPAPI for the current user.
/// Every change is written at once, so a fresh Load sees it.
/// </summary>
internal sealed class SecretStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroVio", "secrets.bin");
    private readonly Dictionary<string, string> _values;

    private SecretStore(Dictionary<string, string> values)
    {
        _values = values;
    }

    public static SecretStore Load()
    {
        if (!File.Exists(FilePath))
        {
            return new SecretStore(new Dictionary<string, string>());
        }
        var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        return new SecretStore(JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(json))
            ?? new Dictionary<string, string>());
    }

    public string? Get(string key)
    {
        lock (_values)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>
    /// A null value removes the key.
    /// </summary>
    public void Set(string key, string? value)
    {
        lock (_values)
        {
            if (value is null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
            Save();
        }
    }

    public void Clear()
    {
        lock (_values)
        {
            _values.Clear();
            File.Delete(FilePath);
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_values));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }
}
