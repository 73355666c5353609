using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elderfalls.Shared;

namespace Elderfalls.Server;

/// <summary>Un personaje guardado: su aspecto y la última casilla donde estuvo (X null si nunca entró).</summary>
internal sealed class StoredCharacter
{
    public string Name { get; set; }
    public int Level { get; set; } = 1;
    public int Vocation { get; set; }
    public int Gender { get; set; }
    public int Body { get; set; }
    public int Outfit { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int Floor { get; set; }

    public CharacterInfo ToInfo() => new(Name, Level, Vocation, Gender, Body, Outfit);
}

/// <summary>Una cuenta: su número, la contraseña (solo su huella con sal) y sus personajes.</summary>
internal sealed class StoredAccount
{
    public long Number { get; set; }
    public string Salt { get; set; }
    public string Hash { get; set; }
    public List<StoredCharacter> Characters { get; set; } = new();

    public void SetPassword(string password)
    {
        Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        Hash = HashOf(password);
    }

    public bool Matches(string password) => Hash != null && Hash == HashOf(password);

    private string HashOf(string password) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|" + (password ?? ""))));
}

/// <summary>Las cuentas del servidor de prueba: un archivo JSON por cuenta en la carpeta de datos.</summary>
internal sealed class AccountStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _dir;
    private readonly Dictionary<long, StoredAccount> _accounts = new();

    public AccountStore(string dir)
    {
        _dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(_dir);
        foreach (string file in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                var account = JsonSerializer.Deserialize<StoredAccount>(File.ReadAllText(file), Json);
                if (account is { Number: > 0 }) _accounts[account.Number] = account;
            }
            catch (JsonException)
            {
                // Un archivo roto no tumba el servidor: esa cuenta no se carga.
            }
        }
    }

    public StoredAccount Find(long number) => _accounts.GetValueOrDefault(number);

    /// <summary>El personaje con ese nombre (sin mirar mayúsculas) y su cuenta, o nulos.</summary>
    public (StoredAccount, StoredCharacter) FindCharacter(string name)
    {
        name = AccountRules.NormalizeName(name);
        foreach (var account in _accounts.Values)
            foreach (var character in account.Characters)
                if (character.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return (account, character);
        return (null, null);
    }

    public StoredAccount Create(long number, string password)
    {
        var account = new StoredAccount { Number = number };
        account.SetPassword(password);
        _accounts[number] = account;
        Save(account);
        return account;
    }

    /// <summary>Escribe la cuenta en su archivo (primero a uno temporal, luego lo cambia de nombre).</summary>
    public void Save(StoredAccount account)
    {
        string path = Path.Combine(_dir, account.Number + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(account, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public CharacterInfo[] List(StoredAccount account) => account.Characters.Select(c => c.ToInfo()).ToArray();
}
