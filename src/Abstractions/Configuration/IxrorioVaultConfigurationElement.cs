/*
 * The four scalar Vault settings without the Secrets map; each stays null until assigned.
 */
namespace Profile.Core.Vault.Abstractions.Configuration
{
    public class IxrorioVaultConfigurationElement
    {
        public string Address { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ConfigurationSecret { get; set; }
    }
}
