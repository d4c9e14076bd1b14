/*
 * Hides tokens, passwords and e-mail addresses in log text. MaskSensitiveData runs five compiled
 * regex passes in a fixed order, each over the previous pass's output. SafeSerialize feeds it JSON
 * from System.Text.Json, and MaskToken shortens a single token on its own.
 */
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Utils
{
    /// <summary>
    /// Güvenlik odaklı yardımcı metodlar
    /// </summary>
    public static class SecurityHelper
    {
        // JWT token pattern (başlangıç ve bitiş görünür, ortası gizli)
        private static readonly Regex JwtPattern = new Regex(@"\b[A-Za-z0-9\-_]{10,}\.[A-Za-z0-9\-_]{10,}\.[A-Za-z0-9\-_]{10,}\b", RegexOptions.Compiled);
        
        // Password pattern (tamamen gizli)
        private static readonly Regex PasswordPattern = new Regex(@"(password|pwd|pass|passwd)[""\s]*[:=]\s*(""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'|[""']?[^""',\s}]+[""']?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        // Email pattern (kısmi gizleme)
        private static readonly Regex EmailPattern = new Regex(@"\b([A-Za-z0-9._%+\-]+)@([A-Za-z0-9.\-]+\.[A-Za-z]{2,})\b", RegexOptions.Compiled);
        
        // Bearer token pattern
        private static readonly Regex BearerPattern = new Regex(@"Bearer\s+([A-Za-z0-9\-_]+\.[A-Za-z0-9\-_]+\.[A-Za-z0-9\-_]+)", RegexOptions.Compiled);
        
        // Refresh token pattern
        private static readonly Regex RefreshTokenPattern = new Regex(@"(refreshToken|refresh_token|RefreshToken)[""\s]*[:=][""\s]*[""']?([^""',\s}]+)[""']?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// String içindeki hassas bilgileri maskeler
        /// </summary>
        public static string MaskSensitiveData(string input)
        {
            // Null or empty input comes back unchanged, so null stays null.
            if (string.IsNullOrEmpty(input))
                return input;

            // JWT tokens - başlangıç ve bitiş görünür
            input = MaskJwtTokens(input);
            
            // Passwords - tamamen gizle
            input = MaskPasswords(input);
            
            // Emails - kısmi gizle
            input = MaskEmails(input);
            
            // Bearer tokens
            input = MaskBearerTokens(input);
            
            // Refresh tokens
            input = MaskRefreshTokens(input);

            return input;
        }

        private static string MaskJwtTokens(string input)
        {
            // Every match is at least 32 characters, so each keeps its first 10 and last 5
            // characters around a marker. Because this pass runs first, it also masks Bearer
            // headers that carry such tokens, and the masked result no longer fits BearerPattern.
            return JwtPattern.Replace(input, match =>
            {
                if (match.Value.Length > 20)
                {
                    // İlk 10 karakter + "..." + son 5 karakter
                    return match.Value.Substring(0, 10) + "...MASKED_JWT..." + match.Value.Substring(match.Value.Length - 5);
                }
                return match.Value;
            });
        }

        private static string MaskPasswords(string input)
        {
            // Keeps the key and hides the value, so password: secret becomes
            // password="***MASKED***". IgnoreCase also catches serialized names such as Password.
            return PasswordPattern.Replace(input, @"$1=""***MASKED***""");
        }

        private static string MaskEmails(string input)
        {
            return EmailPattern.Replace(input, match =>
            {
                string[] parts = match.Value.Split('@');
                if (parts.Length == 2 && parts[0].Length > 2)
                {
                    return parts[0][0] + "***" + parts[0][parts[0].Length - 1] + "@" + parts[1];
                }
                return match.Value;
            });
        }

        private static string MaskBearerTokens(string input)
        {
            return BearerPattern.Replace(input, "Bearer ***MASKED_TOKEN***");
        }

        private static string MaskRefreshTokens(string input)
        {
            // The captured value stops at a quote, comma, whitespace or closing brace.
            return RefreshTokenPattern.Replace(input, @"$1=""***MASKED***""");
        }

        /// <summary>
        /// Tek bir token'ı maskeler (log için)
        /// </summary>
        public static string MaskToken(string token)
        {
            // Null or empty input gives the literal text "null".
            if (string.IsNullOrEmpty(token))
                return "null";

            // Tokens of ten or fewer characters are hidden fully so the 5+5 slice below cannot
            // overlap; "abcdefghijkl" becomes "abcde...hijkl".
            if (token.Length <= 10)
                return "***MASKED***";

            // İlk 5 + "..." + son 5 karakter
            return token.Substring(0, 5) + "..." + token.Substring(token.Length - 5);
        }

        /// <summary>
        /// Log için güvenli serileştirme
        /// </summary>
        public static string SafeSerialize(object obj)
        {
            // Any serializer failure, such as a reference cycle, returns a fixed marker instead of
            // throwing into the logging call.
            try
            {
                string json = System.Text.Json.JsonSerializer.Serialize(obj);
                return MaskSensitiveData(json);
            }
            catch
            {
                return "***SERIALIZATION_ERROR***";
            }
        }
    }
}
