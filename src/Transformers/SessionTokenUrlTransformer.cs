/*
 * Recognises an absolute URL whose query holds a non-empty session_token and yields that token.
 * CanProcess tests the string, Convert parses it into a Uri, and Revert reads the token back out
 * of that Uri.
 */
using System;
using System.Linq;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Transformers
{
    /// <summary>
    /// The guest's QR code holds a URL whose query carries session_token, e.g.
    /// https://pay.example/cpqr?session_token=abc123.
    /// </summary>
    public sealed class SessionTokenUrlTransformer : IStringTransformer
    {
        private const string TokenName = "session_token";

        public bool CanProcess(string input)
            => Uri.TryCreate(input, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(Token(uri));

        public object Convert(string input) => new Uri(input, UriKind.Absolute);

        /// <summary>
        /// The cast means Revert accepts only the Uri that Convert produced; any other object
        /// throws InvalidCastException.
        /// </summary>
        public string Revert(object value) => Token((Uri)value);

        /// <summary>
        /// Splits each pair at its first '=' only, so a value may itself contain '='. The name is
        /// matched case-sensitively and left unescaped, while the value is unescaped. For example,
        /// "?a=1&amp;session_token=x%20y" gives "x y". A pair without '=' is skipped, the first
        /// match wins, and no match gives null, which CanProcess rejects.
        /// </summary>
        private static string Token(Uri uri)
            => uri.Query.TrimStart('?').Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0] == TokenName)
                .Select(pair => Uri.UnescapeDataString(pair[1]))
                .FirstOrDefault();
    }
}
