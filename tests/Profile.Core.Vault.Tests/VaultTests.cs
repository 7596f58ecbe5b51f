/*
 * Starts one in-process stub Vault server, seeded with user app and two KV secrets, and tests the
 * client against it. The tests cover registration through AddVault, construction from
 * configuration or a settings object, named and streamed reads, argument and login failures, and
 * the AES round trip.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Profile.Core.Encryption;
using Profile.Core.Vault.Abstractions;
using Profile.Core.Vault.Abstractions.Configuration;
using Profile.Core.Vault.Extensions;
using VaultServer;
using Xunit;

namespace Profile.Core.Vault.Tests
{
    public class VaultTests
    {
        /// <summary>
        /// Port 0 lets the server pick a free port, and Urls.Single() gives the bound address. All
        /// the tests share it.
        /// </summary>
        private static readonly string _address = Program.Start(
            JsonNode.Parse("""{"users":{"app":"pass"},"secrets":{"app/api":{"Key":"api-key"},"app/settings":{"Greeting":"hi"}}}"""),
            "--urls",
            "http://127.0.0.1:0").Urls.Single();

        // Sets the key for AesDecipher.
        private static string Encipher(string text)
        {
            // Each call makes a fresh key and IV and overwrites PROFILE_AES_KEY, so only the
            // latest Encipher output can be deciphered. The output is the IV followed by the
            // ciphertext, which AesDecipher splits at byte 16.
            using var aes = Aes.Create();
            Environment.SetEnvironmentVariable("PROFILE_AES_KEY", Convert.ToBase64String(aes.Key));
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
        }

        /// <summary>
        /// The password goes in enciphered, and Secrets:Api maps the name Api to the path app/api.
        /// </summary>
        private IConfiguration Settings(string password)
        {
            return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Vault:Address"] = _address,
                ["Vault:Username"] = "app",
                ["Vault:Password"] = Encipher(password),
                ["Vault:ConfigurationSecret"] = "app/settings",
                ["Vault:Secrets:Api"] = "app/api"
            }).Build();
        }

        [Fact]
        public void AddVault_RegistersConfigurationAndHandsLoggedInClient()
        {
            IIxrorioVaultClient handed = null;
            var provider = new ServiceCollection().AddVault(Settings("pass"), client => handed = client).BuildServiceProvider();

            // The callback must receive the very instance the provider resolves, and that client's
            // Configuration must be the registered one.
            Assert.Same(handed, provider.GetRequiredService<IIxrorioVaultClient>());
            Assert.Same(handed.Configuration, provider.GetRequiredService<IIxrorioVaultConfiguration>());
            Assert.Equal("api-key", handed.ReadSecret<Dictionary<string, string>>("Api")["Key"]);
        }

        [Fact]
        public void AddVault_RefusesNullArgumentsAndMissingVaultSection()
        {
            // Assert.Throws matches the exact type, so an empty configuration must raise plain
            // Exception, not a subclass.
            Assert.Throws<ConfigurationErrorsException>(() => ServiceExtension.AddVault(null, Settings("pass")));
            Assert.Throws<ConfigurationErrorsException>(() => new ServiceCollection().AddVault(null));
            Assert.Throws<Exception>(() => new ServiceCollection().AddVault(new ConfigurationBuilder().Build()));
        }

        [Fact]
        public async Task ConfigurationConstructor_LogsInAndReadsSecretAsync()
        {
            var client = new IxrorioVaultClient(Settings("pass"));

            Assert.Equal("api-key", (await client.ReadSecretAsync<Dictionary<string, string>>("Api"))["Key"]);
        }

        [Fact]
        public async Task ReadConfigurationSecretAsync_GivesJsonForAddJsonStream()
        {
            var client = new IxrorioVaultClient(Settings("pass"));
            var stream = await client.ReadConfigurationSecretAsync(client.Configuration.ConfigurationSecret);

            Assert.Equal("hi", new ConfigurationBuilder().AddJsonStream(stream).Build()["Greeting"]);
        }

        [Fact]
        public async Task ReadSecret_WithoutSecretsMap_Throws()
        {
            // Here Password is plain text and the test expects login to succeed. With Secrets
            // null, both reads must throw ArgumentException.
            var client = new IxrorioVaultClient(new IxrorioVaultConfiguration { Address = _address, Username = "app", Password = "pass" });

            Assert.Throws<ArgumentException>(() => client.ReadSecret<object>("Api"));
            await Assert.ThrowsAsync<ArgumentException>(() => client.ReadSecretAsync<object>("Api"));
        }

        [Fact]
        public void Login_WithWrongPassword_Throws()
        {
            // The stub answers a wrong password with 400, which surfaces from the constructor as
            // VaultApiException.
            Assert.Throws<VaultSharp.Core.VaultApiException>(() => new IxrorioVaultClient(Settings("wrong")));
        }

        [Fact]
        public void AesDecipher_GivesBackEncipheredPassword()
        {
            // The non-ASCII character checks that UTF-8 survives the round trip.
            Assert.Equal("pässword", Encipher("pässword").AesDecipher());
        }
    }
}
