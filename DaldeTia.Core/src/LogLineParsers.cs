using System.Text.RegularExpressions;

namespace DaldeTia.Core
{
    internal static partial class LogLineParsers
    {
        /// <summary>
        /// Masks credentials in one log line: query-string secrets,
        /// auth cookie values and Bearer tokens.
        /// </summary>
        internal static string RedactCredentials(string line)
        {
            line = QueryCredentialMatcher().Replace(line, "$1=***");
            line = CookieSecretMatcher().Replace(line, "$1=***");
            return BearerTokenMatcher().Replace(line, "Bearer ***");
        }

        /// <summary>
        /// Removes a leading "[extractor] " preamble and the
        /// "ERROR:|WARNING: [extractor] id: " prefix of a line.
        /// </summary>
        internal static string StripLogPrefix(string line) =>
            LogLevelPrefixMatcher().Replace(BracketedLogLevelMatcher().Replace(line, string.Empty), string.Empty);

        /// <summary>
        /// Matches query-string credential parameters in URL log lines:
        /// token, sig, signature, auth, key. The parameter name and its value
        /// are captured as separate groups.
        /// </summary>
        [GeneratedRegex(@"(?i)(token|sig|signature|auth|key)=([^&\s]+)", RegexOptions.CultureInvariant)]
        private static partial Regex QueryCredentialMatcher();

        /// <summary>
        /// Matches auth cookies in Set-Cookie / cookie jar lines:
        /// SID, HSID, SSID, APISID, SAPISID, __Secure-*, LOGIN_INFO, sessionid,
        /// csrftoken, ds_user_id, c_user, xs. Generic cookie names (version,
        /// consent, obk_uid) are intentionally kept since they are not auth-bearing.
        /// </summary>
        [GeneratedRegex(@"(?i)\b(SID|HSID|SSID|APISID|SAPISID|__Secure-[\w-]+|LOGIN_INFO|sessionid|csrftoken|ds_user_id|c_user|xs)=([^;\s]+)", RegexOptions.CultureInvariant)]
        private static partial Regex CookieSecretMatcher();

        /// <summary>
        /// Matches Bearer tokens in HTTP header log lines. Bearer tokens
        /// are unambiguous and need no further contextual gating — the word
        /// "Bearer" itself is the signal.
        /// </summary>
        [GeneratedRegex(@"Bearer\s+[A-Za-z0-9._~+\-/]+=*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex BearerTokenMatcher();

        /// <summary>
        /// Matches a leading [extractor] preamble that is directly followed by
        /// an ERROR: or WARNING: tag.
        /// </summary>
        [GeneratedRegex(@"^\[[^\]]*\]\s*(?=(ERROR|WARNING):)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex BracketedLogLevelMatcher();

        /// <summary>
        /// Matches a leading ERROR:/WARNING: tag, optionally followed by an
        /// [extractor] id: prefix.
        /// </summary>
        [GeneratedRegex(@"^\s*(ERROR|WARNING):\s*(?:\[[^\]]+\]\s*[^:\s]+:\s*)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex LogLevelPrefixMatcher();
    }
}
