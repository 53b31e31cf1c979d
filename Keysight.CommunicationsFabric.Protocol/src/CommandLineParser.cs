/*
 * Splits an argument array into named options and positional values in one pass at construction.
 * An argument starting with '-', '--' or '/' has that prefix stripped and is split at its first
 * ':' or '='. The left part becomes the key in the ArgMap. The right part, with one surrounding
 * quote on each side removed, becomes the value, or "true" when there is no separator. Everything
 * else is kept, in order, as a positional argument.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
internal class CommandLineParser {
    private string[] positionalArgs;
    private readonly Keysight.CommunicationsFabric.Protocol.ArgMap parsedArgs;
    internal CommandLineParser(string[] args) {
        System.Text.RegularExpressions.Regex prefixRegex = new System.Text.RegularExpressions.Regex("^-{1,2}|^/", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        System.Text.RegularExpressions.Regex separatorRegex = new System.Text.RegularExpressions.Regex("[:=]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        System.Text.RegularExpressions.Regex quoteRegex = new System.Text.RegularExpressions.Regex("^['\"]?(.*?)['\"]?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        System.Collections.Generic.List<string> positional = new System.Collections.Generic.List<string>();
        parsedArgs = new Keysight.CommunicationsFabric.Protocol.ArgMap();
        for (int index = 0; index < args.Length; index++) {
            string arg = args[index];
            if (prefixRegex.IsMatch(arg)) {
                string option = prefixRegex.Replace(arg, string.Empty);
                // The split limit of 2 keeps later separators in the value: "--url=a:b" yields key
                // "url" and value "a:b".
                string[] parts = separatorRegex.Split(option, 2);
                string value = "true";
                if (parts.Length > 1) {
                    // The lazy group between optional quotes removes at most one leading and one
                    // trailing quote, so 'x' gives x and 'x also gives x.
                    value = quoteRegex.Replace(parts[1], "$1");
                }
                this.GetParsedArgs()[parts[0]] = value;
            } else {
                positional.Add(arg);
            }
        }
        this.SetPositionalArgs(positional.ToArray());
    }
    internal string[] GetPositionalArgs() {
        return positionalArgs;
    }
    private void SetPositionalArgs(string[] value) {
        positionalArgs = value;
    }
    internal Keysight.CommunicationsFabric.Protocol.ArgMap GetParsedArgs() {
        return parsedArgs;
    }
}
