using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using NORSAVAN.Model.Licensing;

namespace NORSAVAN.Library.Licensing;

/// <summary>
/// Keeps the subscription state in one file, as JSON protected for the current user. Content
/// that cannot be decoded reads as no state; a file that cannot be read or written throws the
/// storage errors SubscriptionManager handles.
/// </summary>
public sealed class DpapiSubscriptionStore : ISubscriptionStore
{
    readonly string _path;
    readonly DpapiCredentialProtector _protector = new();

    /// <summary>
    /// A null folder means the user's local application data.
    /// </summary>
    public DpapiSubscriptionStore(string? directory)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoLio", "Subscriptions", "3578");
        _path = Path.Combine(directory, "subscription.dat");
    }

    public SubscriptionState Read()
    {
        if (!File.Exists(_path)) return null;
        var content = File.ReadAllText(_path);
        try
        {
            return JsonConvert.DeserializeObject<SubscriptionState>(_protector.Unprotect(content));
        }
        catch (Exception error) when (error is FormatException || error is CryptographicException || error is JsonException)
        {
            return null;
        }
    }

    public void Save(SubscriptionState state)
    {
        var content = _protector.Protect(JsonConvert.SerializeObject(state));
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, content);
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
