/*
 * A request path such as "/calc"; Map matches it segment by segment, ignoring case.
 */
using System;

namespace Connectivity.Communication
{
    public struct PathString
    {
        public PathString(string value)
        {
            this.Value = value;
        }

        public string Value { get; }

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            var value = this.Value ?? string.Empty;
            // A trailing slash on the prefix is trimmed, so "/calc/" matches like "/calc".
            var prefix = (other.Value ?? string.Empty).TrimEnd('/');
            // The prefix must end at a segment boundary. "/calc/add" leaves "/add", "/calc" leaves
            // "", and "/calculator" fails. An empty prefix matches any path that is empty or
            // starts with "/".
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (value.Length == prefix.Length || value[prefix.Length] == '/'))
            {
                remaining = new PathString(value.Substring(prefix.Length));
                return true;
            }
            remaining = default(PathString);
            return false;
        }

        public override string ToString() => this.Value ?? string.Empty;

        /// <summary>
        /// This conversion lets a plain string such as "/calc" be passed wherever a PathString is
        /// expected, for example to Map.
        /// </summary>
        public static implicit operator PathString(string value) => new PathString(value);
    }
}
