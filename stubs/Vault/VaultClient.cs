// Stand-in for HashiCorp's .NET Vault client, which NuGet does not serve here: the members that
// Profile.Core.Vault calls, handing the HTTP work on to VaultSharp.
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vault.Client;
using Vault.Model;
using VaultSharp;
using VaultSharp.V1.Commons;
using VaultSharp.V1.AuthMethods.Token;
using VaultSharp.V1.AuthMethods.UserPass;

namespace Vault.Client
{
    public record VaultConfiguration(string Address);
}

namespace Vault.Model
{
    public record UserpassLoginRequest(string Password);

    public class VaultResponse<T>
    {
        public T Data { get; set; }

        public AuthInfo ResponseAuth { get; set; }
    }
}

namespace Vault
{
    public class VaultClient
    {
        public VaultClient(VaultConfiguration configuration)
        {
            Auth = new Auth { Address = configuration.Address };
        }

        public Auth Auth { get; }

        /// <summary>
        /// In this stub Secrets stays null until SetToken is called, unlike the Vault client, which
        /// creates it in its constructor.
        /// </summary>
        public Secrets Secrets { get; private set; }

        public void SetToken(string token)
        {
            Secrets = new Secrets { Client = new VaultSharp.VaultClient(new VaultClientSettings(Auth.Address, new TokenAuthMethodInfo(token))) };
        }
    }

    public class Auth
    {
        internal string Address { get; init; }

        public VaultResponse<object> UserpassLogin(string username, UserpassLoginRequest request, string mountPath)
        {
            var authMethod = new UserPassAuthMethodInfo(mountPath, username, request.Password);
            var client = new VaultSharp.VaultClient(new VaultClientSettings(Address, authMethod));
            client.V1.Auth.PerformImmediateLogin().GetAwaiter().GetResult();

            return new VaultResponse<object> { ResponseAuth = authMethod.ReturnedLoginAuthInfo };
        }
    }

    public class Secrets
    {
        internal IVaultClient Client { get; init; }

        public VaultResponse<SecretData<JObject>> KvV2Read(string path, string mountPath)
        {
            return Task.Run(() => KvV2ReadAsync(path, mountPath)).GetAwaiter().GetResult();
        }

        public async Task<VaultResponse<SecretData<JObject>>> KvV2ReadAsync(string path, string mountPath)
        {
            var secret = await Client.V1.Secrets.KeyValue.V2.ReadSecretAsync<JsonElement>(path, mountPoint: mountPath);

            // Only the secret's fields are filled here; the version metadata that Vault's KV v2
            // read returns is left out.
            return new VaultResponse<SecretData<JObject>> { Data = new SecretData<JObject> { Data = JObject.Parse(secret.Data.Data.GetRawText()) } };
        }
    }
}
