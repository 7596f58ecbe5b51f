/*
 * Settable implementation of the settings contract; every property starts null, including Secrets,
 * which nothing here creates, so callers must check it.
 */
using System.Collections.Generic;

namespace Profile.Core.Vault.Abstractions.Configuration
{
    public class IxrorioVaultConfiguration : IIxrorioVaultConfiguration
    {
        public string Address { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ConfigurationSecret { get; set; }

        public Dictionary<string, string> Secrets { get; set; }
    }
}
