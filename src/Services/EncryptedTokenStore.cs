using System;
using System.Security.Cryptography;
using System.Text;
using tray.Controls;

namespace tray.Services
{
    /// <summary>
    /// Implements secure token storage using Windows Data Protection API (DPAPI).
    /// Tokens are encrypted with user-scoped entropy before being stored in the JSON configuration file.
    /// Only the currently logged-in Windows user can decrypt the tokens.
    /// </summary>
    public class EncryptedTokenStore : ITokenStore
    {
        /// <summary>
        /// Protect and Unprotect must get the same entropy bytes. Tokens saved under one entropy
        /// value fail to decrypt under another and surface as a CryptographicException on load.
        /// </summary>
        private readonly byte[] _entropy;
        /// <summary>
        /// One lock per instance serializes every read and write of the shared
        /// App.netCloudClientJson.tokens. Two store instances would not exclude each other.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Initializes a new instance of the EncryptedTokenStore class with default entropy.
        /// </summary>
        public EncryptedTokenStore()
        {
            _entropy = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 }; // Default entropy (placeholder)
        }

        /// <summary>
        /// Initializes a new instance of the EncryptedTokenStore class with custom entropy.
        /// </summary>
        /// <param name="entropy">Custom entropy bytes for additional protection.</param>
        public EncryptedTokenStore(byte[] entropy)
        {
            // The caller's array is kept as given, not copied, so changing it later changes the
            // entropy used for every subsequent encrypt and decrypt.
            _entropy = entropy ?? throw new ArgumentNullException(nameof(entropy));
        }

        /// <summary>
        /// Saves authentication tokens to encrypted storage.
        /// </summary>
        /// <param name="tokens">The tokens to save.</param>
        /// <exception cref="ArgumentNullException">Thrown when tokens is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when encryption fails.</exception>
        public void SaveTokens(TokenSet tokens)
        {
            if (tokens == null)
                throw new ArgumentNullException(nameof(tokens));

            lock (_lock)
            {
                // Only CryptographicException is translated below. A missing config or a failing
                // WriteToFile propagates unchanged. SavedAt with Kind Local or Unspecified is read
                // as local time when converted to Unix seconds, while LoadTokens always returns it
                // as UTC.
                try
                {
                    if (App.netCloudClientJson == null)
                        throw new InvalidOperationException("NetCloudClientJson is not initialized.");

                    // Encrypt tokens using DPAPI
                    App.netCloudClientJson.tokens = new Tokens
                    {
                        access_token = EncryptString(tokens.AccessToken),
                        refresh_token = EncryptString(tokens.RefreshToken),
                        ncx_token = EncryptString(tokens.NcxToken),
                        token_type = tokens.TokenType,
                        expires_in = tokens.ExpiresIn,
                        saved_at = new DateTimeOffset(tokens.SavedAt).ToUnixTimeSeconds()
                    };

                    // Save encrypted tokens to disk
                    App.netCloudClientJson.WriteToFile();
                }
                catch (CryptographicException ex)
                {
                    // All three values are encrypted inside the object initializer before tokens
                    // is assigned. A failure therefore leaves both the in-memory tokens and the
                    // file as they were.
                    throw new InvalidOperationException("Failed to encrypt tokens.", ex);
                }
            }
        }

        /// <summary>
        /// Loads authentication tokens from encrypted storage.
        /// Returns a TokenSet with decrypted tokens, or null if no tokens exist.
        /// </summary>
        /// <returns>The loaded TokenSet, or null if no tokens exist.</returns>
        /// <exception cref="InvalidOperationException">Thrown when decryption fails.</exception>
        public TokenSet? LoadTokens()
        {
            lock (_lock)
            {
                // A saved_at of zero or less is treated as missing and replaced with the current
                // UTC time, so such tokens read as saved just now.
                try
                {
                    // Having no config or no tokens object means nothing is stored, which is
                    // reported as null rather than an exception.
                    if (App.netCloudClientJson?.tokens == null)
                        return null;

                    // Presence is decided by access_token alone. EncryptString writes an empty
                    // array for a null or empty token, so a set holding only a refresh token loads
                    // as null.
                    var tokens = App.netCloudClientJson.tokens;

                    // Check if tokens exist
                    if (tokens.access_token == null || tokens.access_token.Length == 0)
                        return null;

                    // Decrypt tokens
                    return new TokenSet
                    {
                        AccessToken = DecryptBytes(tokens.access_token),
                        RefreshToken = DecryptBytes(tokens.refresh_token),
                        NcxToken = DecryptBytes(tokens.ncx_token),
                        TokenType = tokens.token_type,
                        ExpiresIn = tokens.expires_in,
                        SavedAt = tokens.saved_at > 0 
                            ? DateTimeOffset.FromUnixTimeSeconds(tokens.saved_at).UtcDateTime 
                            : DateTime.UtcNow
                    };
                }
                catch (CryptographicException ex)
                {
                    // DPAPI decryption failed - this is expected after Windows password changes
                    throw new InvalidOperationException("Failed to decrypt tokens.", ex);
                }

            }
        }

        /// <summary>
        /// Clears all stored authentication tokens.
        /// </summary>
        public void ClearTokens()
        {
            // Without a loaded config this does nothing and does not throw. Otherwise the whole
            // tokens object, including token_type and expires_in, is removed and persisted.
            lock (_lock)
            {
                if (App.netCloudClientJson != null)
                {
                    App.netCloudClientJson.tokens = null;
                    App.netCloudClientJson.WriteToFile();
                }
            }
        }

        /// <summary>
        /// Checks if tokens exist in storage.
        /// </summary>
        /// <returns>True if tokens are stored; otherwise, false.</returns>
        public bool HasTokens()
        {
            lock (_lock)
            {
                // Uses the same presence test as LoadTokens but never decrypts. It can return true
                // for bytes this user cannot decrypt.
                return App.netCloudClientJson?.tokens?.access_token != null &&
                       App.netCloudClientJson.tokens.access_token.Length > 0;
            }
        }

        /// <summary>
        /// Retrieves the current access token without loading the full TokenSet.
        /// </summary>
        /// <returns>The access token, or null if not available.</returns>
        public string? GetAccessToken()
        {
            lock (_lock)
            {
                try
                {
                    if (App.netCloudClientJson?.tokens?.access_token == null)
                        return null;

                    return DecryptBytes(App.netCloudClientJson.tokens.access_token);
                }
                catch (CryptographicException)
                {
                    // A decryption failure is reported as null, the same as no token. Use
                    // LoadTokens to tell the two apart.
                    return null;
                }
            }
        }

        /// <summary>
        /// Retrieves the current refresh token without loading the full TokenSet.
        /// </summary>
        /// <returns>The refresh token, or null if not available.</returns>
        public string? GetRefreshToken()
        {
            lock (_lock)
            {
                try
                {
                    if (App.netCloudClientJson?.tokens?.refresh_token == null)
                        return null;

                    return DecryptBytes(App.netCloudClientJson.tokens.refresh_token);
                }
                catch (CryptographicException)
                {
                    // As with the access token, a missing token and an undecryptable one both
                    // return null.
                    return null;
                }
            }
        }

        /// <summary>
        /// Retrieves the current NCX token without loading the full TokenSet.
        /// </summary>
        /// <returns>The NCX token, or null if not available.</returns>
        public string? GetNcxToken()
        {
            lock (_lock)
            {
                try
                {
                    if (App.netCloudClientJson?.tokens?.ncx_token == null)
                        return null;

                    return DecryptBytes(App.netCloudClientJson.tokens.ncx_token);
                }
                catch (CryptographicException)
                {
                    // As with the access token, a missing token and an undecryptable one both
                    // return null.
                    return null;
                }
            }
        }

        /// <summary>
        /// Encrypts a string using DPAPI with user-scoped entropy.
        /// Returns an empty byte array if the input string is null or empty.
        /// </summary>
        /// <param name="value">The string to encrypt.</param>
        /// <returns>The encrypted bytes (never null). Returns empty byte array if input is null or empty.</returns>
        private byte[] EncryptString(string value)
        {
            // Return empty byte array for both null and empty strings
            if (string.IsNullOrEmpty(value))
                return new byte[0];

            // CurrentUser scope means only the same Windows user account can Unprotect the result.
            // Null and empty input both come back from DecryptBytes as null, not as an empty
            // string.
            return ProtectedData.Protect(
                Encoding.ASCII.GetBytes(value),
                _entropy,
                DataProtectionScope.CurrentUser
            );
        }

        /// <summary>
        /// Decrypts bytes using DPAPI with user-scoped entropy.
        /// Returns null if the input is empty or null (represents no token).
        /// Throws CryptographicException if DPAPI decryption fails (indicates corrupted data or wrong user).
        /// </summary>
        /// <param name="encryptedBytes">The encrypted bytes to decrypt.</param>
        /// <returns>The decrypted string, or null if input is empty/null.</returns>
        private string? DecryptBytes(byte[]? encryptedBytes)
        {
            // Return null if bytes are empty or null (no token stored)
            if (encryptedBytes == null || encryptedBytes.Length == 0)
                return null;

            // Decrypt using DPAPI - let exceptions propagate to caller
            // This allows callers to distinguish between "no data" (null return) 
            // and "data exists but corrupted/wrong user" (CryptographicException)
            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                _entropy,
                DataProtectionScope.CurrentUser
            );
            // Decoding must use the same encoding as EncryptString, or round-tripped tokens will
            // differ.
            return Encoding.ASCII.GetString(decryptedBytes);
        }
    }
}
