/*
 * Vault connection settings: address, credentials and configuration secret are read-only, while
 * the Secrets map stays replaceable.
 */
using System.Collections.Generic;

namespace Profile.Core.Vault.Abstractions.Configuration
{
    public interface IIxrorioVaultConfiguration
    {
        string Address { get; }

        string Username { get; }

        string Password { get; }

        string ConfigurationSecret { get; }

        Dictionary<string, string> Secrets { get; set; }
    }
}
