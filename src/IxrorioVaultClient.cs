/*
 * Wraps a Vault client that logs in with userpass credentials when it is built and then reads
 * key-value version 2 secrets from the "kv" mount. The configuration is either supplied ready-made
 * or built from the "Vault" section of app settings. Building it runs the stored password through
 * AesDecipher and copies the "Vault:Secrets" map of logical keys to secret paths. The login token
 * is set on the single shared client, so every later read depends on the constructor having
 * finished. ReadSecret and ReadSecretAsync resolve a key through that map and deserialize the
 * secret's JSON into the requested type. ReadConfigurationSecretAsync reads a raw path and hands
 * the JSON back as a stream.
 */
using Newtonsoft.Json;
using Polly.RateLimit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vault;
using Vault.Client;
using Microsoft.Extensions.Configuration;
using Profile.Core.Encryption;
using Profile.Core.Vault.Abstractions;
using Profile.Core.Vault.Abstractions.Configuration;

namespace Profile.Core.Vault
{
    public class IxrorioVaultClient : IIxrorioVaultClient
    {
        private readonly VaultClient _client;
        private readonly IIxrorioVaultConfiguration _configuration;

        public IxrorioVaultClient(IIxrorioVaultConfiguration config)
        {
            _configuration = config;
            var vaultConfig = new VaultConfiguration(_configuration.Address);

            _client = new VaultClient(vaultConfig);

            // The login response's client token is set on the client on the next line, and every
            // later KvV2Read call relies on it.
            var authResponse = _client.Auth.UserpassLogin(config.Username, new global::Vault.Model.UserpassLoginRequest(_configuration.Password), "userpass");
            _client.SetToken(authResponse.ResponseAuth.ClientToken);
        }

        public IxrorioVaultClient(IConfiguration configuration)
        {
            var vaultConfig = configuration.GetSection("Vault").Get<IxrorioVaultConfigurationElement>();
            if (vaultConfig == null)
            {
                throw new Exception("Vault configuration missing from app settings file");
            }

            // Only the password is transformed; address, username and configuration secret are
            // copied exactly as they appear in settings.
            _configuration = new IxrorioVaultConfiguration
            {
                Address = vaultConfig.Address,
                Username = vaultConfig.Username,
                Password = vaultConfig.Password.AesDecipher(),
                ConfigurationSecret = vaultConfig.ConfigurationSecret
            };

            //secrets
            var secrets = configuration.GetSection("Vault:Secrets").Get<Dictionary<string, string>>();
            if (secrets != null)
            {
                _configuration.Secrets = new Dictionary<string, string>();

                // Entries are written through the indexer, so a repeated key overwrites the
                // earlier value instead of throwing.
                foreach (var sec in secrets)
                {
                    _configuration.Secrets[sec.Key] = sec.Value;
                }
            }


            var vClientConfig = new VaultConfiguration(_configuration.Address);

            _client = new VaultClient(vClientConfig);

            var authResponse = _client.Auth.UserpassLogin(_configuration.Username, new global::Vault.Model.UserpassLoginRequest(_configuration.Password), "userpass");
            _client.SetToken(authResponse.ResponseAuth.ClientToken);
        }

        public IIxrorioVaultConfiguration Configuration => _configuration;

        public T ReadSecret<T>(string key) where T : class
        {
            if (_configuration.Secrets == null)
            {
                throw new ArgumentException("Configuration secrets are empty!");
            }

            // For example, if key "Db" maps to "app/db", the read below targets path app/db on the
            // kv mount.
            var path = _configuration.Secrets[key];
            var rateLimited = false;
            var vaultDataJson = "";
            // The loop repeats while the last attempt was rejected by the rate limiter or returned
            // blank JSON, and exits only once non-blank data is in hand.
            while (rateLimited || string.IsNullOrWhiteSpace(vaultDataJson))
            {
                try
                {
                    // The flag is reset on every attempt, so a success that follows a rejection
                    // ends the loop.
                    rateLimited = false;
                    var secret = _client.Secrets.KvV2Read(path, "kv").Data;
                    vaultDataJson = secret.Data.ToString();
                }
                catch (RateLimitRejectedException)
                {
                    //backoff for 100 microseconds
                    Thread.Sleep(TimeSpan.FromMicroseconds(100));
                    rateLimited = true;
                }
            }

            // Newtonsoft maps the JSON text of the secret's inner data onto T's properties.
            return JsonConvert.DeserializeObject<T>(vaultDataJson);
        }

        public async Task<T> ReadSecretAsync<T>(string key) where T : class
        {
            if (_configuration.Secrets == null)
            {
                throw new ArgumentException("Configuration secrets are empty!");
            }

            var path = _configuration.Secrets[key];
            var rateLimited = false;
            var vaultDataJson = "";
            while (rateLimited || string.IsNullOrWhiteSpace(vaultDataJson))
            {
                try
                {
                    rateLimited = false;
                    var secret = await _client.Secrets.KvV2ReadAsync(path, "kv");
                    // The outer Data is the response payload and the inner Data is the key-value
                    // map stored in the secret.
                    vaultDataJson = secret.Data.Data.ToString();
                }
                catch (RateLimitRejectedException)
                {
                    //backoff for 100 microseconds
                    Thread.Sleep(TimeSpan.FromMicroseconds(100));
                    rateLimited = true;
                }
            }

            return JsonConvert.DeserializeObject<T>(vaultDataJson);
        }

        /// <summary>
        /// The path is used directly instead of being looked up in the Secrets map.
        /// </summary>
        public async Task<Stream> ReadConfigurationSecretAsync(string path)
        {
            var rateLimited = false;
            var vaultDataJson = "";
            while (rateLimited || string.IsNullOrWhiteSpace(vaultDataJson))
            {
                try
                {
                    rateLimited = false;
                    var secret = await _client.Secrets.KvV2ReadAsync(path, "kv");
                    vaultDataJson = secret.Data.Data.ToString();
                }
                catch (RateLimitRejectedException)
                {
                    //backoff for 100 microseconds
                    Thread.Sleep(TimeSpan.FromMicroseconds(100));
                    rateLimited = true;
                }
            }

            var stream = new MemoryStream();
            // The writer is left undisposed because disposing a StreamWriter also closes the
            // underlying stream, which the caller still needs.
            var writer = new StreamWriter(stream);

            await writer.WriteAsync(vaultDataJson);
            await writer.FlushAsync();
            // The position is rewound after flushing so the caller reads from the start of the
            // JSON.
            stream.Position = 0;

            return stream;
        }
    }
}
