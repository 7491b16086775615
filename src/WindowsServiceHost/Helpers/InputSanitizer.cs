using System;
using System.Text.RegularExpressions;

namespace BraroRix.Helpers
{
    /// <summary>
    /// Helper class for sanitizing chat inputs to prevent injection attacks and malicious content.
    /// </summary>
    public static class InputSanitizer
    {
        private static readonly int MaxMessageLength = 10000;
        
        // Regex patterns for detecting HTML/script injection attempts
        private static readonly Regex ScriptTagPattern = new Regex(@"<script[^>]*>.*?</script>", 
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex IframeTagPattern = new Regex(@"<iframe[^>]*>.*?</iframe>", 
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ObjectTagPattern = new Regex(@"<object[^>]*>.*?</object>", 
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex EmbedTagPattern = new Regex(@"<embed[^>]*>.*?</embed>", 
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex JavaScriptProtocolPattern = new Regex(@"javascript\s*:", 
            RegexOptions.IgnoreCase);
        private static readonly Regex DataProtocolPattern = new Regex(@"data\s*:.*?base64", 
            RegexOptions.IgnoreCase);
        private static readonly Regex VbScriptProtocolPattern = new Regex(@"vbscript\s*:", 
            RegexOptions.IgnoreCase);
        private static readonly Regex OnEventPattern = new Regex(@"\bon\w+\s*=", 
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Sanitizes a chat message by removing dangerous content and limiting length.
        /// </summary>
        /// <param name="input">The input message to sanitize</param>
        /// <returns>Sanitized message string</returns>
        public static string SanitizeChatMessage(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // Limit length to prevent DoS
            if (input.Length > MaxMessageLength)
            {
                input = input.Substring(0, MaxMessageLength);
            }

            // Since this is a chat interface (user input), we DON'T strip HTML tags
            // Users need to be able to talk about HTML in their messages
            // We only remove dangerous content that could be injected:
            // - script tags (code injection)
            // - iframe/object/embed (external content injection)
            // - javascript: protocol (XSS attempts)
            // - data: URLs with base64 (data URI attacks)
            
            input = input.Trim(); // Remove leading/trailing whitespace
            // Remove null characters
            input = input.Replace("\0", "");
            
            // Only remove dangerous HTML/script injection attempts
            // Do NOT remove all HTML tags - users need to discuss code
            input = ScriptTagPattern.Replace(input, "");
            input = IframeTagPattern.Replace(input, "");
            input = ObjectTagPattern.Replace(input, "");
            input = EmbedTagPattern.Replace(input, "");
            input = JavaScriptProtocolPattern.Replace(input, "");
            input = DataProtocolPattern.Replace(input, "");
            input = VbScriptProtocolPattern.Replace(input, "");
            input = OnEventPattern.Replace(input, "");

            // Remove any control characters that might cause issues, but preserve readable text
            input = RemoveControlCharacters(input);

            // Final trim after removing dangerous content
            return input.Trim();
        }

        /// <summary>
        /// Removes control characters but preserves newlines and normal whitespace.
        /// </summary>
        private static string RemoveControlCharacters(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Preserve printable characters, newlines, tabs, carriage returns, and regular spaces
                if (c == '\n' || c == '\r' || c == '\t' || c >= 32)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Validates if a message is safe to send (checks for common injection patterns).
        /// </summary>
        /// <param name="input">The input message to validate</param>
        /// <returns>True if message is safe, false otherwise</returns>
        public static bool IsValidChatMessage(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            if (input.Length > MaxMessageLength)
                return false;

            // Check for script/iframe injection (we allow HTML tags for code discussions)
            if (ScriptTagPattern.IsMatch(input) ||
                IframeTagPattern.IsMatch(input) ||
                JavaScriptProtocolPattern.IsMatch(input) ||
                VbScriptProtocolPattern.IsMatch(input))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the maximum allowed message length.
        /// </summary>
        public static int GetMaxMessageLength() => MaxMessageLength;
    }
}
