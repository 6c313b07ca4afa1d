/*
 * Persists the user's access tokens as a JSON list encrypted with DPAPI under the current-user
 * scope and a fixed entropy. On the first Load with no registry file, any single-token file from
 * the older location is decrypted, re-saved in the new format, and deleted. Load and Save both
 * pass tokens through Normalize, which removes blanks and duplicates and fills in ids. Read,
 * migration and delete failures are logged and yield an empty result, while Save failures are
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SydeVex.Client.Services
{
    public sealed class TokenStore
    {
        /// <summary>
        /// Decryption needs the same entropy bytes that were used to encrypt. Changing this value
        /// makes existing registry files unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SydeVex.TokenRegistry.v1");
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTENO",
            "Access");
        private static readonly string RegistryPath = Path.Combine(DataDirectory, "tokens.dat");
        private static readonly string LegacyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SydeVex",
            "token.dat");

        public IReadOnlyList<StoredToken> Load()
        {
            try
            {
                if (!File.Exists(RegistryPath))
                    return MigrateLegacyToken();

                byte[] encrypted = File.ReadAllBytes(RegistryPath);
                byte[] protectedBytes = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                List<StoredToken> tokens = JsonConvert.DeserializeObject<List<StoredToken>>(
                    Encoding.UTF8.GetString(protectedBytes)) ?? new List<StoredToken>();
                // A corrupt file or a failed decryption lands in the catch and returns an empty
                // list. The next Save then overwrites that file.
                return Normalize(tokens).ToList();
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not read token registry", ex);
                return Array.Empty<StoredToken>();
            }
        }

        public void Save(IEnumerable<StoredToken> tokens)
        {
            try
            {
                List<StoredToken> normalized = Normalize(tokens).ToList();
                byte[] clear = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(normalized));
                byte[] protectedBytes = ProtectedData.Protect(
                    clear,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                // The directory is created only after encryption succeeds, so a serialization or
                // DPAPI failure leaves the disk untouched.
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllBytes(RegistryPath, protectedBytes);
                // Overwrites the plaintext JSON bytes once they are no longer needed.
                Array.Clear(clear, 0, clear.Length);
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not save token registry", ex);
                throw;
            }
        }

        public static void DeleteAll()
        {
            try
            {
                if (File.Exists(RegistryPath))
                    File.Delete(RegistryPath);
                if (File.Exists(LegacyPath))
                    File.Delete(LegacyPath);
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not delete token registry", ex);
            }
        }

        private IReadOnlyList<StoredToken> MigrateLegacyToken()
        {
            if (!File.Exists(LegacyPath))
                return Array.Empty<StoredToken>();

            try
            {
                // The legacy file was protected with this different entropy value, so it cannot be
                // read with `Entropy`.
                byte[] legacyEntropy = Encoding.UTF8.GetBytes("SydeVex.Token.v1");
                byte[] legacyBytes = ProtectedData.Unprotect(
                    File.ReadAllBytes(LegacyPath),
                    legacyEntropy,
                    DataProtectionScope.CurrentUser);
                string token = Encoding.UTF8.GetString(legacyBytes).Trim();
                Array.Clear(legacyBytes, 0, legacyBytes.Length);
                if (string.IsNullOrWhiteSpace(token))
                    return Array.Empty<StoredToken>();

                var migrated = new[] { new StoredToken(Guid.NewGuid(), token) };
                // Save runs before the legacy file is deleted. If Save throws, the catch returns
                // an empty list and the legacy file stays, so the next Load tries the migration
                // again.
                Save(migrated);
                File.Delete(LegacyPath);
                return migrated;
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not migrate legacy token", ex);
                return Array.Empty<StoredToken>();
            }
        }

        /// <summary>
        /// Drops null and whitespace values and groups the rest by trimmed value, using ordinal
        /// comparison. Each group keeps its first token's id, or a fresh id if that id is empty,
        /// and stores the trimmed value. For example, {A," abc "}, {B,"abc"}, {Empty,"x"} becomes
        /// {A,"abc"}, {new,"x"}. Output follows first-appearance order.
        /// </summary>
        private static IEnumerable<StoredToken> Normalize(IEnumerable<StoredToken> tokens)
        {
            return tokens
                .Where(token => !string.IsNullOrWhiteSpace(token.Value))
                .GroupBy(token => token.Value.Trim(), StringComparer.Ordinal)
                .Select(group => new StoredToken(
                    group.First().Id == Guid.Empty ? Guid.NewGuid() : group.First().Id,
                    group.Key));
        }
    }

    public sealed class StoredToken
    {
        /// <summary>
        /// Lets Json.NET build this immutable type through the constructor, because both properties
        /// are get-only.
        /// </summary>
        [JsonConstructor]
        public StoredToken(Guid id, string value)
        {
            Id = id;
            Value = value;
        }

        [JsonProperty("id")]
        public Guid Id { get; }

        [JsonProperty("value")]
        public string Value { get; }
    }
}
