// Stand-in for the FieldValidator of the HP.SUDFClient.Common library, which can't be had here: it
// checks catalog fields before they reach a command line or a download. This stand-in refuses
// names and ids that could chain or expand a command, URLs that are not absolute http or https,
// and install commands that chain a second command or redirect.
using System;

namespace HP.SUDFClient.Common
{
    public static class FieldValidator
    {
        // Characters a name, id, version or location may not hold: command chaining, redirection,
        // back ticks, variable expansion, the cmd escape and double quotes.
        private static readonly char[] _fieldChars = { '&', '|', ';', '<', '>', '`', '$', '%', '^', '"' };

        // Characters an install command may not hold: chaining (& && | ||, ;), redirection and
        // back ticks. Quotes, switches, paths and spaces are allowed.
        private static readonly char[] _commandChars = { '&', '|', ';', '<', '>', '`' };

        /// <summary>
        /// True for a name, id, version or similar field with no control characters (new lines
        /// included) and none of &amp; | ; &lt; &gt; ` $ % ^ ". A null or empty field holds
        /// nothing to act on and is accepted.
        /// </summary>
        public static bool IsValidCommandField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return true;
            }

            return !HasControlChar(field) && field.IndexOfAny(_fieldChars) < 0;
        }

        /// <summary>
        /// True for an absolute http or https URL with a host and no white space or control
        /// characters.
        /// </summary>
        public static bool IsValidURL(string url)
        {
            if (string.IsNullOrEmpty(url) || HasControlChar(url))
            {
                return false;
            }

            foreach (char c in url)
            {
                if (char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            bool httpScheme = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            return httpScheme && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// True for one install command line such as "-s", "/s /v\"/qn\"" or
        /// "\"setup.exe\" -s -a /s": switches, quotes, paths and spaces are fine, but a second
        /// command may not be chained (&amp;, &amp;&amp;, |, ||, ;, a new line), output may not be
        /// redirected (&lt; &gt;), and there may be no back tick or "$(". Quotes must pair up.
        /// </summary>
        public static bool IsValidCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            if (HasControlChar(command) || command.IndexOfAny(_commandChars) >= 0)
            {
                return false;
            }

            if (command.IndexOf("$(", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            int quotes = 0;
            foreach (char c in command)
            {
                if (c == '"')
                {
                    quotes++;
                }
            }

            return quotes % 2 == 0;
        }

        private static bool HasControlChar(string text)
        {
            foreach (char c in text)
            {
                if (char.IsControl(c))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
