namespace DemeterMount.Windows
{
    internal sealed class MountLink
    {
        public Uri Endpoint { get; }
        public string Key { get; }
        public string Secret { get; }
        public string Root { get; }

        private MountLink(Uri endpoint, string key, string secret, string root)
        {
            Endpoint = endpoint;
            Key = key;
            Secret = secret;
            Root = root;
        }

        public static MountLink Parse(string value)
        {
            // Raw checks run before URI parsing: at most 16 KiB, well-formed percent escapes and
            // no control characters.
            if (value.Length > 16 * 1024 || !ValidEscapes(value) || value.Any(char.IsControl))
                throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");

            // The link must have no user info, port, path other than "/", or fragment; everything
            // is carried in the query.
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != "renvoto-mount" || uri.Host != "open" ||
                uri.UserInfo != "" || !uri.IsDefaultPort ||
                (uri.AbsolutePath != "" && uri.AbsolutePath != "/") || uri.Fragment != "")
                throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");

            Dictionary<string, string> parameters = new(StringComparer.Ordinal);
            // An empty query splits into one empty pair with no '=' and is rejected. In each pair,
            // '+' becomes a space before unescaping. Repeated names fail TryAdd, and unknown names
            // are rejected.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=', 2);
                if (parts is not [_, _] ||
                    !ValidEscapes(parts[0]) || !ValidEscapes(parts[1]))
                    throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");

                string name = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string parameterValue = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
                if (parameterValue.Any(char.IsControl) || !parameters.TryAdd(name, parameterValue) ||
                    name is not ("host" or "key" or "secret" or "path" or "temporary"))
                    throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");
            }

            // The host must not contain path, user, query or fragment delimiters and must form a
            // valid https URI. The key and secret must be non-blank, and temporary must be exactly
            // "true".
            if (!parameters.TryGetValue("host", out string? host) || host.IndexOfAny(['/', '\\', '@', '?', '#']) >= 0 ||
                !Uri.TryCreate("https://" + host, UriKind.Absolute, out Uri? hostUri) ||
                hostUri.Host == "" || !parameters.TryGetValue("key", out string? key) ||
                string.IsNullOrWhiteSpace(key) || !parameters.TryGetValue("secret", out string? secret) ||
                string.IsNullOrWhiteSpace(secret) || !parameters.TryGetValue("temporary", out string? temporary) ||
                temporary != "true")
                throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");

            // Without an explicit port, 50000 is used: "files.local" and "[::1]" get 50000, while
            // "files.local:8443" and "[::1]:443" keep their port. Brackets stop an IPv6 address's
            // colons from reading as a port.
            if ((host.StartsWith('[') ? !host.Contains("]:") : !host.Contains(':')))
                hostUri = new UriBuilder(hostUri) { Port = 50000 }.Uri;

            // The path defaults to "/". It must be absolute, use forward slashes and contain no
            // "." or ".." segments before it is normalized.
            string root = parameters.GetValueOrDefault("path", "/");
            if (!root.StartsWith('/') || root.Contains('\\') || root.Split('/').Any(part => part is "." or ".."))
                throw new ArgumentException("Invalid temporary mount link. Expected host, key, secret, path and temporary=true.");

            return new MountLink(hostUri, key, secret, DemeterClient.Normalize(root));
        }

        /// <summary>
        /// Each '%' needs two hex digits after it, and the index skips past them. "%41" passes,
        /// while "%4" and "%zz" fail.
        /// </summary>
        private static bool ValidEscapes(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '%')
                    continue;
                if (i + 2 >= value.Length || !Uri.IsHexDigit(value[++i]) || !Uri.IsHexDigit(value[++i]))
                    return false;
            }

            return true;
        }
    }
}
