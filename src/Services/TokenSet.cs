using System;
using System.Security.Cryptography;
using tray.Controls;

namespace tray.Services
{
    /// <summary>
    /// Represents a collection of authentication tokens.
    /// </summary>
    public class TokenSet
    {
        /// <summary>
        /// Gets or sets the OAuth access token.
        /// </summary>
        public string? AccessToken { get; set; }

        /// <summary>
        /// Gets or sets the OAuth refresh token.
        /// </summary>
        public string? RefreshToken { get; set; }

        /// <summary>
        /// Gets or sets the NCX API token.
        /// </summary>
        public string? NcxToken { get; set; }

        /// <summary>
        /// Gets or sets the access token type (e.g., "Bearer").
        /// </summary>
        public string? TokenType { get; set; }

        /// <summary>
        /// Gets or sets the token expiration time in seconds.
        /// </summary>
        public int ExpiresIn { get; set; }

        /// <summary>
        /// Gets or sets the timestamp when tokens were saved.
        /// </summary>
        public DateTime SavedAt { get; set; }
    }
}
