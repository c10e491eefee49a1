using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrisaNix.Core;

/// <summary>
/// An answer from the league server. Status is the HTTP status, 0 when nothing came back; Error is
/// the server's error code when it sent one, else a short description.
/// </summary>
public sealed record ApiResult<T>(bool Ok, T? Value, int Status, string? Error) where T : class;

/// <summary>The league's view of the current week (GET ?action=state), also cached to state.json.</summary>
public sealed class StateResponse
{
    [JsonPropertyName("serverTime")] public long ServerTime { get; set; }
    [JsonPropertyName("week")] public WeekInfo? Week { get; set; }
    [JsonPropertyName("capSeconds")] public long CapSeconds { get; set; }
    [JsonPropertyName("warnSeconds")] public long WarnSeconds { get; set; }
    [JsonPropertyName("players")] public List<PlayerState> Players { get; set; } = [];
}

public sealed class PlayerState
{
    [JsonPropertyName("who")] public string Who { get; set; } = "";
    /// <summary>The player's week total over all devices, offsets included.</summary>
    [JsonPropertyName("seconds")] public long Seconds { get; set; }
    [JsonPropertyName("devices")] public List<DeviceState> Devices { get; set; } = [];
}

public sealed class DeviceState
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("seconds")] public long Seconds { get; set; }
    [JsonPropertyName("offset")] public long Offset { get; set; }
}

/// <summary>One device's count for one week (POST ?action=usage).</summary>
public sealed class UsageRequest
{
    [JsonPropertyName("who")] public string Who { get; set; } = "";
    [JsonPropertyName("pin")] public string Pin { get; set; } = "";
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("weekId")] public string WeekId { get; set; } = "";
    [JsonPropertyName("seconds")] public long Seconds { get; set; }
    [JsonPropertyName("trackingOk")] public bool TrackingOk { get; set; }
    [JsonPropertyName("paused")] public bool Paused { get; set; }
}

public sealed class UsageResponse
{
    /// <summary>The week the server booked the post under.</summary>
    [JsonPropertyName("weekId")] public string WeekId { get; set; } = "";
    [JsonPropertyName("capSeconds")] public long CapSeconds { get; set; }
    [JsonPropertyName("warnSeconds")] public long WarnSeconds { get; set; }
    [JsonPropertyName("deviceOffset")] public long DeviceOffset { get; set; }
    /// <summary>The player's total for that week over all devices.</summary>
    [JsonPropertyName("total")] public long Total { get; set; }
}

/// <summary>
/// Talks to the league server. Shaped like UpdateClient; failures come back as an ApiResult so
/// the tracker's timer never sees an exception from the network.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _url;

    public ApiClient(string url, HttpMessageHandler? handler, string userAgent)
    {
        _url = url;
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        // Short, because a sync runs every minute and the next one retries anyway.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    public Task<ApiResult<StateResponse>> GetStateAsync(CancellationToken ct = default) =>
        SendAsync<StateResponse>(new HttpRequestMessage(HttpMethod.Get, _url + "?action=state"), ct);

    public Task<ApiResult<UsageResponse>> PostUsageAsync(UsageRequest usage, CancellationToken ct = default) =>
        SendAsync<UsageResponse>(new HttpRequestMessage(HttpMethod.Post, _url + "?action=usage")
        {
            Content = new StringContent(JsonSerializer.Serialize(usage, Json.Options), Encoding.UTF8, "application/json"),
        }, ct);

    private async Task<ApiResult<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken ct) where T : class
    {
        int status = 0;
        try
        {
            using (request)
            using (HttpResponseMessage resp = await _http.SendAsync(request, ct).ConfigureAwait(false))
            {
                status = (int)resp.StatusCode;
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new ApiResult<T>(false, null, status, ErrorCode(body) ?? $"HTTP {status}");
                T? value = JsonSerializer.Deserialize<T>(body, Json.Options);
                return value is null
                    ? new ApiResult<T>(false, null, status, "empty answer")
                    : new ApiResult<T>(true, value, status, null);
            }
        }
        catch (Exception e) when ((e is HttpRequestException or IOException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return new ApiResult<T>(false, null, status, e is JsonException ? "bad answer: " + e.Message : e.Message);
        }
    }

    /// <summary>The code from a {"error":"code"} body, or null for any other body.</summary>
    private static string? ErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// The server's view of one player's week: this device's offset and what the player's other
/// devices have used.
/// </summary>
public sealed record ServerView(string WeekId, long Offset, long Others)
{
    /// <summary>Null without a player or a week; a player or device the state lacks counts 0.</summary>
    public static ServerView? FromState(StateResponse state, string? who, string deviceId)
    {
        if (string.IsNullOrEmpty(who) || state.Week is null) return null;
        PlayerState? player = state.Players.FirstOrDefault(p => string.Equals(p.Who, who, StringComparison.OrdinalIgnoreCase));
        DeviceState? device = player?.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        long mine = (device?.Seconds ?? 0) + (device?.Offset ?? 0);
        return new ServerView(state.Week.Id, device?.Offset ?? 0, Math.Max(0, (player?.Seconds ?? 0) - mine));
    }

    /// <summary>
    /// The view after the server answered a post of <paramref name="counted"/>. The answer carries
    /// every figure, so nothing of <paramref name="previous"/> is carried over.
    /// </summary>
    public static ServerView FromUsage(UsageResponse u, long counted, ServerView? previous) =>
        new(u.WeekId, u.DeviceOffset, Math.Max(0, u.Total - (counted + u.DeviceOffset)));
}

public sealed record BudgetResult(long Used, long Remaining, bool Locked);

/// <summary>The weekly cap: this device's time plus the player's other devices against the cap.</summary>
public static class Budget
{
    /// <summary>This device's time: what the log counts plus what the server holds beyond it.</summary>
    public static long Effective(long counted, long offset) => counted + Math.Max(0, offset);

    /// <summary>
    /// Other devices count only when the server's view is for the same week, so a stale view never
    /// carries last week's total into this one.
    /// </summary>
    public static BudgetResult Compute(ServerView? server, string weekId, long counted, long cap, long offset)
    {
        long used = Effective(counted, offset) + (server is not null && server.WeekId == weekId ? server.Others : 0);
        long remaining = Math.Max(0, cap - used);
        return new BudgetResult(used, remaining, remaining == 0);
    }
}
