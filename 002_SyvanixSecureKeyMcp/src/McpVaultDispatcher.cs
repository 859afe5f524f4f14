/*
 * Parses one JSON-RPC 2.0 request line, routes initialize, ping, tools/list and tools/call, and
 * returns the serialized response, or null when the request has no id. The static tool table
 * drives both the advertised input schemas and the required-argument check. A tool call then needs
 * an open session, and mutating tools must also pass a kill-switch file check, an optional
 * approval token and a shared token bucket before they run against the VaultSession. Protocol
 * failures travel as McpException and become JSON-RPC error objects, while other exceptions inside
 * a tool become tool results with isError set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syvanix.SecureKey.Core;

namespace Syvanix.SecureKey.Mcp;

/// <summary>
/// Answers one MCP request (JSON-RPC 2.0) at a time over an open <see cref="VaultSession"/>.
/// </summary>
public sealed class McpVaultDispatcher
{
    /// <summary>
    /// Sent unchanged in every initialize result; the version the client sends is never read.
    /// </summary>
    private const string ProtocolVersion = "2024-11-05";

    /// <summary>
    /// Only these names go through MutationRefusal, and the set is compared ordinally, so entries
    /// must match the names in s_tools exactly.
    /// </summary>
    private static readonly HashSet<string> s_mutating = new(StringComparer.Ordinal)
    {
        "create_entry", "edit_entry", "move_entry", "delete_entry", "save", "save_copy", "attach_file"
    };

    /// <summary>
    /// Each tuple feeds both ToolSchema and CallTool; a tool added here also needs its own case in
    /// CallTool's switch, since unmatched names fall to the branch that runs AttachFile.
    /// </summary>
    private static readonly (string Name, string Description, string[] Required, string[] Optional)[] s_tools =
    {
        ("list_groups", "Lists the vault's groups.", Array.Empty<string>(), Array.Empty<string>()),
        ("list_entries", "Lists or searches entries (title, user name, URL, group; no secrets).", Array.Empty<string>(), new[] { "group", "query" }),
        ("get_entry", "Reads one entry; its password only when include_password is true.", new[] { "uuid" }, new[] { "include_password" }),
        ("create_entry", "Creates an entry.", new[] { "title" }, new[] { "group", "username", "url", "notes", "password", "approval_token" }),
        ("edit_entry", "Edits the given fields of an entry.", new[] { "uuid" }, new[] { "title", "username", "url", "notes", "password", "approval_token" }),
        ("move_entry", "Moves an entry to another group.", new[] { "uuid", "group" }, new[] { "approval_token" }),
        ("delete_entry", "Deletes an entry (to the recycle bin where it is enabled).", new[] { "uuid" }, new[] { "approval_token" }),
        ("save", "Saves the vault.", Array.Empty<string>(), new[] { "approval_token" }),
        ("save_copy", "Saves an encrypted copy of the vault to a path under the allowed root.", new[] { "path" }, new[] { "approval_token" }),
        ("attach_file", "Attaches a file under the allowed root to an entry.", new[] { "uuid", "path" }, new[] { "approval_token" })
    };

    private readonly VaultSession m_session;
    private readonly McpVaultOptions m_options;
    private readonly TokenBucketLimiter m_limiter;

    public McpVaultDispatcher(VaultSession session, McpVaultOptions options)
    {
        m_session = session ?? throw new ArgumentNullException(nameof(session));
        m_options = options ?? throw new ArgumentNullException(nameof(options));
        // One limiter per dispatcher, so every mutating call it serves draws from the same budget.
        m_limiter = new TokenBucketLimiter(options.BurstCapacity, options.MaxMutationsPerMinute);
    }

    /// <summary>Returns the response line, or null for a notification.</summary>
    public string? DispatchRequestJson(string requestJson)
    {
        JsonObject? request;
        try
        {
            // Valid JSON that is not an object, such as an array, a number or the literal null,
            // yields null through the cast and is reported below as Invalid Request, not as a
            // parse error.
            request = JsonNode.Parse(requestJson) as JsonObject;
        }
        catch (JsonException)
        {
            return Error(null, -32700, "Parse error");
        }
        // The method must be a JSON string; a numeric or missing method is rejected, and the id is
        // echoed only if the request was an object.
        if (request is null || request["method"] is not JsonValue methodValue || !methodValue.TryGetValue(out string? method))
        {
            return Error(request?["id"], -32600, "Invalid Request");
        }

        // Presence of the key decides this, so {"id":null,"method":"ping"} gets a response with a
        // null id, while {"method":"ping"} gets none.
        bool isNotification = !request.ContainsKey("id");
        JsonNode? id = request["id"];
        // Only McpException is caught here; other tool failures are already turned into tool
        // results inside CallTool.
        try
        {
            JsonNode result = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = ProtocolVersion,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "securekey-mcp", ["version"] = "1.0.0" }
                },
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = new JsonArray(s_tools.Select(ToolSchema).ToArray()) },
                "tools/call" => CallTool(request["params"] as JsonObject),
                _ => throw new McpException(-32601, "Method not found: " + method)
            };
            // DeepClone is needed because the id node still belongs to the request object, and a
            // JsonNode cannot be attached to a second parent.
            return isNotification ? null : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result }.ToJsonString();
        }
        catch (McpException ex)
        {
            // Errors for notifications are swallowed as well, so an unknown method sent without an
            // id produces no output.
            return isNotification ? null : Error(id, ex.Code, ex.Message);
        }
    }

    private static JsonNode ToolSchema((string Name, string Description, string[] Required, string[] Optional) tool)
    {
        var properties = new JsonObject();
        foreach (string name in tool.Required.Concat(tool.Optional))
        {
            // include_password is the only argument advertised as boolean; every other one is
            // declared a string.
            properties[name] = new JsonObject { ["type"] = name == "include_password" ? "boolean" : "string" };
        }
        return new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new JsonArray(tool.Required.Select(r => (JsonNode?)r).ToArray())
            }
        };
    }

    private JsonNode CallTool(JsonObject? parameters)
    {
        // Text throws -32602 for a non-string name, while a missing name gives null and matches no
        // tool.
        string? name = Text(parameters, "name");
        var tool = s_tools.FirstOrDefault(t => t.Name == name);
        // FirstOrDefault on the tuple array returns the default tuple, whose Name is null, when
        // nothing matches.
        if (tool.Name is null)
        {
            throw new McpException(-32602, "Unknown tool: " + name);
        }
        // Parameters cannot be null at this point, because a null object gives a null name and the
        // lookup has already thrown; an arguments value that is not an object is treated as empty.
        JsonObject args = parameters!["arguments"] as JsonObject ?? new JsonObject();
        foreach (string required in tool.Required)
        {
            // Both an absent argument and an explicit JSON null fail here; the value's type is
            // checked later by Text.
            if (args[required] is null)
            {
                throw new McpException(-32602, "Missing argument: " + required);
            }
        }

        // A closed vault is reported as a tool result with isError, not as a protocol error, and
        // only after the arguments have passed validation.
        if (!m_session.IsOpen)
        {
            return ToolResult("No vault is open.", true);
        }
        // The gate runs before the tool touches the session, so a refused mutation changes
        // nothing.
        if (s_mutating.Contains(tool.Name))
        {
            string? refusal = MutationRefusal(args);
            if (refusal != null)
            {
                return ToolResult(refusal, true);
            }
        }

        try
        {
            // The default branch serves attach_file, the only table name left unmatched.
            return tool.Name switch
            {
                "list_groups" => ToolResult(new JsonArray(m_session.GetGroups()
                    .Select(g => (JsonNode?)new JsonObject { ["uuid"] = g.Uuid, ["name"] = g.Name, ["depth"] = g.Depth, ["count"] = g.Count }).ToArray())),
                "list_entries" => ToolResult(new JsonArray(m_session.GetEntries(OptionalGroup(args), Text(args, "query"))
                    .Select(e => (JsonNode?)Summary(e)).ToArray())),
                "get_entry" => ToolResult(Detail(FindEntry(args), args["include_password"]?.GetValue<bool>() == true)),
                "create_entry" => ToolResult(Summary(WithPassword(args, null, password =>
                    m_session.CreateEntry(OptionalGroup(args), Fields(args, null), password)))),
                "edit_entry" => EditEntry(args),
                "move_entry" => ToolResult(Summary(m_session.MoveEntry(FindEntry(args), OptionalGroup(args)!))),
                "delete_entry" => ToolResult(m_session.DeleteEntry(FindEntry(args)).ToString()),
                "save" => SaveResult(m_session.Save()),
                "save_copy" => SaveResult(m_session.SaveCopy(AllowedPath(args))),
                _ => AttachFile(args)
            };
        }
        catch (Exception ex) when (ex is not McpException)
        {
            // Session failures, unknown uuids and paths outside the root all end here with their
            // message. A wrongly typed argument instead throws McpException from Text and escapes
            // as a JSON-RPC -32602 error.
            return ToolResult(ex.Message, true);
        }
    }

    private JsonNode EditEntry(JsonObject args)
    {
        VaultEntry entry = FindEntry(args);
        // The current password is the fallback, so an edit without a password argument keeps it.
        byte[] current = entry.ReadPasswordUtf8();
        try
        {
            return ToolResult(Summary(WithPassword(args, current, password => m_session.EditEntry(entry, Fields(args, entry), password))));
        }
        finally
        {
            // WithPassword never clears the fallback, so it is zeroed here whether the edit
            // succeeds or throws.
            Array.Clear(current);
        }
    }

    private JsonNode AttachFile(JsonObject args)
    {
        VaultAttachmentResult result = m_session.SetEntryAttachmentFromFile(FindEntry(args), AllowedPath(args));
        // On success the text reports the byte count; otherwise the session's message is returned
        // with isError.
        return ToolResult(result.Added ? "Attached " + result.ByteLength + " bytes." : result.Message, !result.Added);
    }

    /// <summary>Null when the mutation may run; otherwise why it is refused.</summary>
    private string? MutationRefusal(JsonObject args)
    {
        // The switch is the presence of a file, checked on every mutating call, so deleting the
        // file re-enables mutations without a restart.
        if (!string.IsNullOrEmpty(m_options.KillSwitchPath) && File.Exists(m_options.KillSwitchPath))
        {
            return "Refused: the kill switch is engaged.";
        }
        // An unset or empty ApprovalToken option turns the token check off.
        if (!string.IsNullOrEmpty(m_options.ApprovalToken))
        {
            byte[] expected = Encoding.UTF8.GetBytes(m_options.ApprovalToken);
            // A missing approval_token is compared as an empty byte array.
            byte[] given = Encoding.UTF8.GetBytes(Text(args, "approval_token") ?? string.Empty);
            if (!VaultSession.FixedTimeEquals(expected, given))
            {
                return "Refused: a valid approval_token is required.";
            }
        }
        // A token is consumed only after the kill switch and approval checks pass, so calls
        // refused by those do not spend the rate budget.
        return m_limiter.TryConsume() ? null : "Refused: the mutation rate limit is exceeded.";
    }

    private string AllowedPath(JsonObject args)
    {
        // Without a configured root, the process's current directory is the root.
        string root = Path.GetFullPath(string.IsNullOrEmpty(m_options.AllowedRootDir) ? Environment.CurrentDirectory : m_options.AllowedRootDir);
        // Relative paths resolve against the root and ".." segments are collapsed, while an
        // absolute path is kept as given; the argument is required, so it is never null here.
        string full = Path.GetFullPath(Text(args, "path")!, root);
        // The trailing separator stops sibling names from matching: with root /data/vault,
        // "../vault2/x" becomes /data/vault2/x, which lacks the prefix /data/vault/ and is
        // refused; the root itself is refused too.
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Windows paths compare case-insensitively, other platforms ordinally.
        if (!full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Refused: the path is outside the allowed root.");
        }
        return full;
    }

    private VaultEntry FindEntry(JsonObject args)
    {
        string? uuid = Text(args, "uuid");
        // The entry is found by a linear scan of what GetEntries returns with no group and no
        // query.
        return m_session.GetEntries(null, null).FirstOrDefault(e => e.Uuid == uuid)
            ?? throw new InvalidOperationException("No entry with uuid " + uuid + ".");
    }

    private VaultGroup? OptionalGroup(JsonObject args)
    {
        string? uuid = Text(args, "group");
        // A missing or empty group argument gives null, which is handed to the session as is.
        if (string.IsNullOrEmpty(uuid))
        {
            return null;
        }
        return m_session.GetGroups().FirstOrDefault(g => g.Uuid == uuid)
            ?? throw new InvalidOperationException("No group with uuid " + uuid + ".");
    }

    /// <summary>Runs the call with the password argument as UTF-8 (or the fallback), then wipes it.</summary>
    private static VaultEntry WithPassword(JsonObject args, byte[]? fallback, Func<byte[], VaultEntry> call)
    {
        string? text = Text(args, "password");
        // The fallback is used only when the argument is absent. An explicit "" sets an empty
        // password, and so does an absent password on create, where there is no fallback.
        if (text is null && fallback != null)
        {
            return call(fallback);
        }
        byte[] password = Encoding.UTF8.GetBytes(text ?? string.Empty);
        try
        {
            return call(password);
        }
        finally
        {
            // The argument's bytes are zeroed after the call, even when it throws.
            Array.Clear(password);
        }
    }

    /// <summary>
    /// Each text field takes the argument, then the current entry's value, then empty; TypeId and
    /// CustomSchemaJson cannot be set by arguments and only carry over from the current entry.
    /// </summary>
    private static VaultEntryFields Fields(JsonObject args, VaultEntry? current) => new VaultEntryFields
    {
        Title = Text(args, "title") ?? current?.Title ?? string.Empty,
        UserName = Text(args, "username") ?? current?.UserName ?? string.Empty,
        Url = Text(args, "url") ?? current?.Url ?? string.Empty,
        Notes = Text(args, "notes") ?? current?.Notes ?? string.Empty,
        TypeId = current?.TypeId ?? string.Empty,
        CustomSchemaJson = current?.CustomSchemaJson ?? string.Empty
    };

    /// <summary>
    /// It holds no notes or protected fields, so list results and mutation replies carry no
    /// secrets.
    /// </summary>
    private static JsonObject Summary(VaultEntry e) => new JsonObject
    {
        ["uuid"] = e.Uuid,
        ["title"] = e.Title,
        ["username"] = e.UserName,
        ["url"] = e.Url,
        ["group"] = e.GroupPath
    };

    private static JsonObject Detail(VaultEntry e, bool includePassword)
    {
        JsonObject detail = Summary(e);
        detail["notes"] = e.Notes;
        detail["type"] = e.TypeId;
        detail["tags"] = new JsonArray(e.Tags.Select(t => (JsonNode?)t).ToArray());
        // Expiry is written as a round-trip ISO 8601 string, or as null when the entry does not
        // expire.
        detail["expires"] = e.Expires ? e.ExpiryTimeUtc.ToString("o") : null;
        detail["attachments"] = e.AttachmentCount;
        if (includePassword)
        {
            // The password is added only on request, read as text through ReadProtectedField.
            detail["password"] = e.ReadProtectedField("Password");
        }
        return detail;
    }

    private static JsonNode SaveResult(VaultSaveResult result) =>
        ToolResult(result.Outcome + ": " + result.Message, result.Outcome != VaultSaveOutcome.Guardado);

    /// <summary>
    /// Structured data is serialized into the single text content item.
    /// </summary>
    private static JsonNode ToolResult(JsonNode data) => ToolResult(data.ToJsonString(), false);

    /// <summary>
    /// Every tool reply has this shape: one text content item plus the isError flag.
    /// </summary>
    private static JsonNode ToolResult(string text, bool isError = false) => new JsonObject
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError
    };

    private static string? Text(JsonObject? obj, string name)
    {
        // An absent key and a JSON null both give null; any other non-string value throws -32602.
        JsonNode? node = obj?[name];
        if (node is null)
        {
            return null;
        }
        if (node is JsonValue value && value.TryGetValue(out string? text))
        {
            return text;
        }
        throw new McpException(-32602, "Argument " + name + " must be a string.");
    }

    private static string Error(JsonNode? id, int code, string message) => new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    }.ToJsonString();

    /// <summary>
    /// Carries the JSON-RPC error code; it is the only exception DispatchRequestJson turns into an
    /// error response.
    /// </summary>
    private sealed class McpException : Exception
    {
        public McpException(int code, string message) : base(message) => Code = code;

        public int Code { get; }
    }
}
