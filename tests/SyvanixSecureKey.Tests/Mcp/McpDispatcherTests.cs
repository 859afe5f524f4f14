/*
 * Drives the MCP vault dispatcher end to end through raw JSON-RPC strings, with every test sharing
 * one VaultSession whose vault the constructor creates in a fresh temporary directory. Rpc wraps a
 * method name in a request with a new id and parses the reply. Call sends tools/call and pulls out
 * the first text content and the isError flag. Options keeps the vault, the allowed root and the
 * kill-switch file inside that directory, so path and kill-switch checks run without touching
 * other folders. Dispose closes the session before the directory is deleted.
 */
using System.Text;
using System.Text.Json.Nodes;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Mcp;
using Xunit;

namespace Syvanix.SecureKey.Tests;

public sealed class McpDispatcherTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("skey-mcp-").FullName;
    /// <summary>
    /// A low PBKDF2 iteration count makes key derivation cheap, so creating and reopening the vault
    /// stays fast in tests.
    /// </summary>
    private readonly VaultSession m_session = new() { Pbkdf2Iterations = 1000 };
    /// <summary>
    /// Incremented before each request so every request gets its own id.
    /// </summary>
    private int m_id;

    public McpDispatcherTests()
    {
        // Asserting the create outcome here makes every test fail at once if the vault could not
        // be made.
        Assert.Equal(VaultSaveOutcome.Guardado, m_session.Create(Vault, Encoding.UTF8.GetBytes("pw"), null).Outcome);
    }

    private string Vault => Path.Combine(m_dir, "v.askey");

    /// <summary>
    /// With no token given, the approval token is an empty string; burst sets how many mutations
    /// may run back to back before the rate limit answers.
    /// </summary>
    private McpVaultOptions Options(string? token = null, int burst = 10) => new()
    {
        VaultPath = Vault,
        AllowedRootDir = m_dir,
        KillSwitchPath = Path.Combine(m_dir, "STOP"),
        ApprovalToken = token ?? string.Empty,
        BurstCapacity = burst,
        MaxMutationsPerMinute = 1,
    };

    private JsonObject Rpc(McpVaultDispatcher d, string method, JsonObject? p = null)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++m_id, ["method"] = method, ["params"] = p };
        // The null-forgiving operator assumes a request that carries an id always gets a reply,
        // unlike the notification checked in the first test.
        return JsonNode.Parse(d.DispatchRequestJson(request.ToJsonString())!)!.AsObject();
    }

    private (string Text, bool IsError) Call(McpVaultDispatcher d, string tool, JsonObject? args = null)
    {
        // Arguments default to an empty object, so tools without parameters still receive an
        // "arguments" member; tool failures arrive as a result with isError set, not as a JSON-RPC
        // error.
        JsonNode result = Rpc(d, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = args ?? new JsonObject() })["result"]!;
        return (result["content"]![0]!["text"]!.GetValue<string>(), result["isError"]!.GetValue<bool>());
    }

    public void Dispose()
    {
        m_session.Close();
        // The recursive delete also removes the STOP file and any copies made by save_copy.
        Directory.Delete(m_dir, true);
    }

    [Fact]
    public void InitializeListCreateSaveAndReopen()
    {
        var d = new McpVaultDispatcher(m_session, Options());
        Assert.Equal("securekey-mcp", Rpc(d, "initialize")["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        // A notification has no id, so the dispatcher returns null instead of a reply.
        Assert.Null(d.DispatchRequestJson("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
        Assert.Contains(Rpc(d, "tools/list")["result"]!["tools"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "get_entry");

        var (created, failed) = Call(d, "create_entry", new JsonObject { ["title"] = "Mail", ["username"] = "ana", ["password"] = "s3cret" });
        Assert.False(failed, created);
        string uuid = JsonNode.Parse(created)!["uuid"]!.GetValue<string>();
        Assert.False(Call(d, "save").IsError);
        // Closing and reopening the shared session shows the saved entry came from disk; the same
        // dispatcher keeps working because it uses that session.
        m_session.Close();

        Assert.True(m_session.Open(Vault, Encoding.UTF8.GetBytes("pw"), null).Opened);
        // The query "mail" finds the title "Mail", so matching ignores case.
        Assert.Contains(uuid, Call(d, "list_entries", new JsonObject { ["query"] = "mail" }).Text);
        JsonNode entry = JsonNode.Parse(Call(d, "get_entry", new JsonObject { ["uuid"] = uuid }).Text)!;
        Assert.Equal("ana", entry["username"]!.GetValue<string>());
        // The password is left out unless include_password is true, as the next call shows.
        Assert.Null(entry["password"]);
        JsonNode withPassword = JsonNode.Parse(Call(d, "get_entry", new JsonObject { ["uuid"] = uuid, ["include_password"] = true }).Text)!;
        Assert.Equal("s3cret", withPassword["password"]!.GetValue<string>());
    }

    [Fact]
    public void MutationsAreRefusedByKillSwitchTokenRateAndPath()
    {
        var withToken = new McpVaultDispatcher(m_session, Options("t0ken"));
        // With a token configured, a mutation without approval_token is refused with a message
        // naming that argument.
        Assert.Contains("approval_token", Call(withToken, "create_entry", new JsonObject { ["title"] = "x" }).Text);
        Assert.False(Call(withToken, "create_entry", new JsonObject { ["title"] = "x", ["approval_token"] = "t0ken" }).IsError);

        // The STOP file blocks the save even with a valid token; it is deleted afterwards so the
        // later dispatchers are not blocked.
        File.WriteAllText(Path.Combine(m_dir, "STOP"), "");
        Assert.Contains("kill switch", Call(withToken, "save", new JsonObject { ["approval_token"] = "t0ken" }).Text);
        File.Delete(Path.Combine(m_dir, "STOP"));

        var limited = new McpVaultDispatcher(m_session, Options(burst: 2));
        Assert.False(Call(limited, "save").IsError);
        Assert.False(Call(limited, "save").IsError);
        Assert.Contains("rate limit", Call(limited, "save").Text);

        var d = new McpVaultDispatcher(m_session, Options());
        // A path with ".." leaves the allowed root and is refused, while a plain relative name
        // resolves inside m_dir, as the File.Exists check shows.
        var (text, isError) = Call(d, "save_copy", new JsonObject { ["path"] = "../outside.askey" });
        Assert.True(isError);
        Assert.Contains("outside the allowed root", text);
        Assert.False(Call(d, "save_copy", new JsonObject { ["path"] = "copy.askey" }).IsError);
        Assert.True(File.Exists(Path.Combine(m_dir, "copy.askey")));
    }

    [Fact]
    public void ProtocolErrorsAndClosedVault()
    {
        var d = new McpVaultDispatcher(m_session, Options());
        // These are the standard JSON-RPC codes: -32601 for an unknown method, -32700 for
        // unparseable JSON, -32602 for invalid params on a tools/call without arguments.
        Assert.Equal(-32601, Rpc(d, "nope")["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32700, JsonNode.Parse(d.DispatchRequestJson("{not json")!)!["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32602, Rpc(d, "tools/call", new JsonObject { ["name"] = "get_entry" })["error"]!["code"]!.GetValue<int>());
        m_session.Close();
        // With no vault open the tool answers with this exact text and isError true, not a
        // protocol error.
        Assert.Equal(("No vault is open.", true), Call(d, "list_groups"));
    }
}
