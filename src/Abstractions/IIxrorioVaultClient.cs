/*
 * Vault client contract: exposes its settings, reads a named secret as T synchronously or
 * asynchronously, and opens a secret as a stream.
 */
using System.IO;
using System.Threading.Tasks;
using Profile.Core.Vault.Abstractions.Configuration;

namespace Profile.Core.Vault.Abstractions
{
    public interface IIxrorioVaultClient
    {
        IIxrorioVaultConfiguration Configuration { get; }

        T ReadSecret<T>(string key) where T : class;

        Task<T> ReadSecretAsync<T>(string key) where T : class;

        Task<Stream> ReadConfigurationSecretAsync(string path);
    }
}
