using Newtonsoft.Json;

namespace tray.Services
{
    /// <summary>
    /// Interface for token storage and retrieval.
    /// </summary>
    public interface ITokenStore
    {
        /// <summary>
        /// Saves tokens to storage.
        /// </summary>
        /// <param name="tokens">Token set to save</param>
        void SaveTokens(TokenSet tokens);

        /// <summary>
        /// Loads tokens from storage.
        /// </summary>
        /// <returns>Token set if found, null otherwise</returns>
        TokenSet LoadTokens();

        /// <summary>
        /// Clears all stored tokens.
        /// </summary>
        void ClearTokens();

        /// <summary>
        /// Checks if tokens exist in storage.
        /// </summary>
        /// <returns>True if tokens exist</returns>
        bool HasTokens();

        /// <summary>
        /// Gets the access token if available.
        /// </summary>
        /// <returns>Access token or null</returns>
        string GetAccessToken();

        /// <summary>
        /// Gets the refresh token if available.
        /// </summary>
        /// <returns>Refresh token or null</returns>
        string GetRefreshToken();

        /// <summary>
        /// Gets the NCX token if available.
        /// </summary>
        /// <returns>NCX token or null</returns>
        string GetNcxToken();
    }
}
