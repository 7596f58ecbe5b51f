/*
 * Registers the Vault configuration and a logged-in client as singletons, building the
 * configuration from the "Vault" section the same way the client's IConfiguration constructor
 * does. The client is created here, so login happens when AddVault runs rather than on first
 * resolve. The optional callback receives that same instance.
 */
using Profile.Core.Encryption;
using Profile.Core.Vault.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Configuration;
using System.Collections.Generic;
using Profile.Core.Vault.Abstractions.Configuration;

namespace Profile.Core.Vault.Extensions
{
    public static class ServiceExtension
    {
        public static IServiceCollection AddVault(this IServiceCollection services, IConfiguration rootConfig, Action<IIxrorioVaultClient> vaultClientAction = null)
        {

            if (services == null)
            {
                // Both null checks run before any configuration is read, so a missing argument
                // fails before any login is attempted.
                throw new ConfigurationErrorsException("Service Collection may not be null!");
            }

            if (rootConfig == null)
            {
                throw new ConfigurationErrorsException("Root Configuration may not be null!");
            }

            //config
            var vaultConfig = rootConfig.GetSection("Vault").Get<IxrorioVaultConfigurationElement>();
            if (vaultConfig == null)
            {
                throw new Exception("Vault configuration missing from app settings file");
            }

            var configuration = new IxrorioVaultConfiguration
            {
                Address = vaultConfig.Address,
                Username = vaultConfig.Username,
                Password = vaultConfig.Password.AesDecipher(),
                ConfigurationSecret = vaultConfig.ConfigurationSecret
            };

            //secrets
            var secrets = rootConfig.GetSection("Vault:Secrets").Get<Dictionary<string, string>>();
            if (secrets != null)
            {
                configuration.Secrets = new Dictionary<string, string>();

                foreach (var sec in secrets)
                {
                    configuration.Secrets[sec.Key] = sec.Value;
                }
            }


            // The same configuration object is registered and passed to the client, so both
            // singletons share one instance.
            services.AddSingleton<IIxrorioVaultConfiguration>(configuration);

            var client = new IxrorioVaultClient(configuration);
            services.AddSingleton<IIxrorioVaultClient>(client);


            // The callback runs only after both registrations are in place, using the already
            // logged-in client.
            vaultClientAction?.Invoke(client);

            return services;
        }
    }
}
