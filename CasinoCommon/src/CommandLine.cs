/*
 * Reads named values and flags from an argument list, matching names case-insensitively, with
 * overloads that use the process's own arguments.
 */
using System;

namespace Casino.Common
{
    /// Program arguments, shared by the client and the dedicated server.
    public static class CommandLine
    {
        /// The value after --name, or null when the name or its value is missing.
        public static string Get(string name)
        {
            return Get(Environment.GetCommandLineArgs(), name);
        }

        public static bool Has(string name)
        {
            return Has(Environment.GetCommandLineArgs(), name);
        }

        public static string Get(string[] args, string name)
        {
            // The loop stops one short of the end because a value must follow the name. A name
            // given last returns null, and the first occurrence wins.
            for (var i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        public static bool Has(string[] args, string name)
        {
            return Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        /// Flag first, then environment; null when neither has a value.
        public static string GetOrEnvironment(string name, string environmentVariable)
        {
            // A flag with a blank value falls through to the environment variable, and whatever is
            // returned is trimmed. Example: with "--port" absent and the variable set to " 7777 ",
            // the result is "7777".
            var value = Get(name);
            if (string.IsNullOrWhiteSpace(value))
                value = Environment.GetEnvironmentVariable(environmentVariable);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
