// The library's example: calls SecretsConnector as a caller would.
//   hashicorp ENV AUTH   e.g. "hashicorp SynoTec UserPass"; user and password from VAULT_USER and VAULT_PASS
//                        when set, else the library reads its file. Commands, one a line from standard input:
//                        get PATH | refresh PATH | set PATH key=value ... | getv2 PATH [VERSION] | list PATH
//   azure                Initialize() with its defaults (client secret from VAULT_CLIENT_SECRET). Commands:
//                        value NAME | secret NAME
using VaultConnector;
using VaultConnector.Models;

#pragma warning disable CS0618 // the library marks its HashiCorp Vault calls obsolete
try
{
    if (args.Length == 3 && args[0] == "hashicorp")
    {
        SecretsConnector.Initialize(VaultType.HashiCorpVault, Enum.Parse<VaultEnvironment>(args[1]), Enum.Parse<VaultAuthMethod>(args[2]),
            Environment.GetEnvironmentVariable("VAULT_USER"), Environment.GetEnvironmentVariable("VAULT_PASS"));
    }
    else if (args.Length == 1 && args[0] == "azure")
    {
        SecretsConnector.Initialize();
    }
    else
    {
        Console.Error.WriteLine("usage: VaultConnector.Example hashicorp SynoTec|DigitalOcean UserPass|TLS | azure");
        return 2;
    }
}
catch (Exception ex)
{
    Console.WriteLine($"error: {ex.Message}");
    return 1;
}

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "get":
                Print(SecretsConnector.GetHashiCorpVaultValueKV(words[1]));
                break;
            case "refresh":
                Print(SecretsConnector.RefreshHashiCorpVaultValueKV(words[1]));
                break;
            case "set":
                SecretsConnector.SetHashiCorpVaultValueKV(words[1], words.Skip(2).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => (object)p[1]));
                Console.WriteLine("ok");
                break;
            case "getv2":
                Print(SecretsConnector.GetHashiCorpVaultValueKVV2(words[1], words.Length > 2 ? int.Parse(words[2]) : null));
                break;
            case "list":
                SecretsConnector.ListHashiCorpVaultSecretPathsKV(words[1]).ForEach(Console.WriteLine);
                break;
            case "value":
                Console.WriteLine(SecretsConnector.GetSecretValue(words[1]));
                break;
            case "secret":
                var secret = SecretsConnector.GetSecret(words[1]);
                Console.WriteLine($"name={secret.Name}\nvalue={secret.Value}\nid={secret.Id}");
                break;
            default:
                Console.WriteLine($"error: unknown command '{words[0]}'");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.GetBaseException().Message}");
    }
}
return 0;

static void Print(Dictionary<string, object> values)
{
    foreach (var pair in values)
    {
        Console.WriteLine($"{pair.Key}={pair.Value}");
    }
}
