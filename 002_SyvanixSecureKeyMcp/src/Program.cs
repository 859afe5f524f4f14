/*
 * Runs a line-based request server over standard input and output for one vault session. Settings
 * come first from environment variables, and command-line flags can override them. If a vault path
 * is set, the vault is opened with a password read from a named environment variable. Each
 * non-blank input line then goes to McpVaultDispatcher, and any non-null reply is written as one
 * output line. The session is closed on every exit path.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Syvanix.SecureKey.Core;

namespace Syvanix.SecureKey.Mcp;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new McpVaultOptions
        {
            VaultPath = Environment.GetEnvironmentVariable("SECUREKEY_MCP_VAULT") ?? string.Empty,
            AllowedRootDir = Environment.GetEnvironmentVariable("SECUREKEY_MCP_ALLOWED_ROOT") ?? Environment.CurrentDirectory,
            KillSwitchPath = Environment.GetEnvironmentVariable("SECUREKEY_MCP_KILLSWITCH_PATH") ?? string.Empty,
            ApprovalToken = Environment.GetEnvironmentVariable("SECUREKEY_MCP_APPROVAL_TOKEN") ?? string.Empty
        };
        // This holds the name of the environment variable that contains the password, not the
        // password itself.
        var passwordEnv = Environment.GetEnvironmentVariable("SECUREKEY_MCP_PASSWORD_ENV") ?? "SECUREKEY_VAULT_PASSWORD";

        // Unknown arguments are skipped. A value flag given as the last argument, such as a
        // trailing "--vault", is ignored, so the earlier setting stays.
        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                // These flags exit with code 0 before any vault is opened.
                case "--version":
                    Console.WriteLine("securekey-mcp 1.0.0");
                    return 0;
                case "--help":
                    Console.WriteLine("Usage: securekey-mcp [--vault <path.askey>] [--allowed-root <dir>] [--killswitch <file>] [--password-env <ENV>]");
                    return 0;
                case "--vault":
                    if (index + 1 < args.Length)
                    {
                        options.VaultPath = args[++index];
                    }
                    break;
                case "--allowed-root":
                    if (index + 1 < args.Length)
                    {
                        options.AllowedRootDir = args[++index];
                    }
                    break;
                case "--killswitch":
                    if (index + 1 < args.Length)
                    {
                        options.KillSwitchPath = args[++index];
                    }
                    break;
                case "--password-env":
                    if (index + 1 < args.Length)
                    {
                        passwordEnv = args[++index];
                    }
                    break;
            }
        }

        var session = new VaultSession();
        try
        {
            // With no vault path the dispatcher still runs, on a session that TryOpen was never
            // called on.
            if (!string.IsNullOrWhiteSpace(options.VaultPath))
            {
                // If the variable is unset, an empty byte array is passed as the password.
                var passwordText = Environment.GetEnvironmentVariable(passwordEnv) ?? string.Empty;
                var passwordBytes = Encoding.UTF8.GetBytes(passwordText);
                try
                {
                    var open = session.TryOpen(options.VaultPath, passwordBytes, null);
                    if (!open.Opened)
                    {
                        // The error message is used when present; otherwise the notices are joined
                        // with "; ".
                        var detail = open.Error != null ? open.Error.Message : string.Join("; ", open.Notices);
                        Console.Error.WriteLine("Failed to open vault: " + detail);
                        return 2;
                    }
                }
                finally
                {
                    // The password bytes are wiped whether opening succeeded, failed or threw.
                    CryptographicOperations.ZeroMemory(passwordBytes);
                }
            }

            var dispatcher = new McpVaultDispatcher(session, options);
            string? line;
            // Reading stops at end of input, which ends the process with code 0.
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var response = dispatcher.DispatchRequestJson(line);
                // A null reply means nothing is written for that line.
                if (response is null)
                {
                    continue;
                }

                Console.WriteLine(response);
                // Each reply is flushed right away so the client gets it without waiting for
                // buffered output.
                Console.Out.Flush();
            }

            return 0;
        }
        finally
        {
            // This also runs after the code 2 failure return and on exceptions.
            session.Close();
        }
    }
}
