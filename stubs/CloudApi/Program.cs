// Working replacement for the cloud service that the driver's ConnectionAPI calls: sign-in,
// devices, live devices, recordings and the recording data endpoints, over the accounts, devices
// and recordings of data.json beside it. Usage: CloudApi <listen address, e.g. http://127.0.0.1:5080/>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var folder = AppContext.BaseDirectory;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json")));
var lifetime = TimeSpan.FromSeconds((int)data["tokenLifetimeSeconds"]);
var sessions = new ConcurrentDictionary<string, (int AccountId, DateTime Expires)>();
var recordingTokens = new ConcurrentDictionary<string, int>();

IEnumerable<JsonNode> Table(string name) => data[name].AsArray();
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");

// The account of a valid, unexpired bearer token, or null.
int? Account(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.TryGetValue(header.Substring(7), out var session) && session.Expires > DateTime.UtcNow
        ? session.AccountId : null;
}

JsonNode DeviceOf(int accountId, Guid uuid) => Table("devices").FirstOrDefault(d => (int)d["AccountId"] == accountId && Guid.Parse((string)d["uuid"]) == uuid);

JsonNode OwnDevice(int accountId, int deviceId) => Table("devices").FirstOrDefault(d => (int)d["AccountId"] == accountId && (int)d["id"] == deviceId);

// The recording a recording token was issued for, when the location is that recording's.
JsonNode TokenRecording(string location, string token) =>
    token != null && recordingTokens.TryGetValue(token, out var id)
        ? Table("recordings").FirstOrDefault(r => (int)r["id"] == id && (string)r["uri"] == location)
        : null;

var app = WebApplication.CreateBuilder().Build();

app.MapPost("/api/auth", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic "))
    {
        return Results.Unauthorized();
    }
    var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
    var account = Table("accounts").FirstOrDefault(a => (string)a["user"] == credentials[0] && credentials.Length == 2 && (string)a["password"] == credentials[1]);
    if (account == null)
    {
        return Results.Unauthorized();
    }
    var token = NewToken();
    sessions[token] = ((int)account["id"], DateTime.UtcNow + lifetime);
    return Results.Json(new { jwt = token, token_type = "Bearer", expires_in = (int)lifetime.TotalSeconds });
});

app.MapGet("/api/v1/devices/{uuid:guid}/{integration}", (HttpRequest request, Guid uuid) =>
{
    if (Account(request) is not int accountId)
    {
        return Results.Unauthorized();
    }
    var device = DeviceOf(accountId, uuid);
    return device == null ? Results.NotFound() : Json(device);
});

app.MapGet("/api/v1/livedevice/{id:int}", (HttpRequest request, int id) =>
{
    if (Account(request) is not int accountId)
    {
        return Results.Unauthorized();
    }
    var live = OwnDevice(accountId, id) == null ? null : Table("livedevices").FirstOrDefault(l => (int)l["id"] == id);
    return live == null ? Results.NotFound() : Json(new JsonObject { ["cuid"] = live["cuid"]?.DeepClone(), ["StateId"] = live["StateId"].DeepClone() });
});

app.MapGet("/api/v1/recordings/{date}/{uuid:guid}/{integration}", (HttpRequest request, string date, Guid uuid) =>
{
    if (Account(request) is not int accountId)
    {
        return Results.Unauthorized();
    }
    if (!DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var since))
    {
        return Results.BadRequest();
    }
    var device = DeviceOf(accountId, uuid);
    if (device == null)
    {
        return Results.NotFound();
    }
    var recordings = Table("recordings")
        .Where(r => (int)r["DeviceId"] == (int)device["id"])
        .Where(r => DateTimeOffset.Parse((string)r["createdAt"]) >= since || (r["updatedAt"] != null && DateTimeOffset.Parse((string)r["updatedAt"]) >= since))
        .Select(r => r.DeepClone());
    return Json(new JsonArray(recordings.ToArray()));
});

app.MapGet("/api/v1/recording/{id:int}/token", (HttpRequest request, int id) =>
{
    if (Account(request) is not int accountId)
    {
        return Results.Unauthorized();
    }
    var recording = Table("recordings").FirstOrDefault(r => (int)r["id"] == id && OwnDevice(accountId, (int)r["DeviceId"]) != null);
    if (recording == null)
    {
        return Results.NotFound();
    }
    var token = NewToken();
    recordingTokens[token] = id;
    return Results.Json(new { token });
});

app.MapGet("/decrypt/Download", (string location, string token) =>
    TokenRecording(location, token) is JsonNode recording
        ? Results.File(Path.Combine(folder, (string)recording["file"]), "video/mp4")
        : Results.Unauthorized());

app.MapGet("/decrypt/Stream", (string location, string token) =>
    TokenRecording(location, token) is JsonNode recording
        ? Results.File(Path.Combine(folder, (string)recording["file"]), "video/mp4", enableRangeProcessing: true)
        : Results.Unauthorized());

// The index: every top-level box of the MP4 but the media data.
app.MapGet("/decrypt/Metadata", (string location, string token) =>
{
    if (TokenRecording(location, token) is not JsonNode recording)
    {
        return Results.Unauthorized();
    }
    var mp4 = File.ReadAllBytes(Path.Combine(folder, (string)recording["file"]));
    var index = new MemoryStream();
    for (long offset = 0; offset + 8 <= mp4.Length;)
    {
        long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(mp4.AsSpan((int)offset));
        if (size == 1)
        {
            size = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(mp4.AsSpan((int)offset + 8));
        }
        else if (size == 0)
        {
            size = mp4.Length - offset;
        }
        if (Encoding.ASCII.GetString(mp4, (int)offset + 4, 4) != "mdat")
        {
            index.Write(mp4, (int)offset, (int)size);
        }
        offset += size;
    }
    return Results.File(index.ToArray(), "application/octet-stream");
});

app.Run(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
