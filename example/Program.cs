/*
 * Builds settings from appsettings.json beside the binary and registers the Vault client through
 * AddVault, whose callback prints the address once logged in. It then reads two secrets by name,
 * one synchronously and one asynchronously, and loads a third secret as a JSON configuration
 * stream.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Profile.Core.Vault.Abstractions;
using Profile.Core.Vault.Extensions;

var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var services = new ServiceCollection().AddVault(configuration, client => Console.WriteLine($"Logged in to {client.Configuration.Address}"));
var vault = services.BuildServiceProvider().GetRequiredService<IIxrorioVaultClient>();

// The dictionary indexer throws KeyNotFoundException if the secret lacks this field.
Console.WriteLine(vault.ReadSecret<Dictionary<string, string>>("Database")["ConnectionString"]);
Console.WriteLine((await vault.ReadSecretAsync<Dictionary<string, string>>("Api"))["Key"]);

var stream = await vault.ReadConfigurationSecretAsync(vault.Configuration.ConfigurationSecret);
Console.WriteLine(new ConfigurationBuilder().AddJsonStream(stream).Build()["Greeting"]);
