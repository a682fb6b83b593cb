/*
 * Declares immutable records for a server entry, which carries its outbound configuration as a
 * JSON object, and for a ping result.
 */
using System.Text.Json.Nodes;

namespace ZalmeRa.App.Models;

public record ServerEntry(
    string Tag, 
    string RawName, 
    string Protocol,
    string IdentityKey,
    string Host, 
    int    Port,
    JsonObject Outbound);

public record PingResult(string Tag, bool Success, long DelayMs);
