// Stand-in for the league server (https://league.example/api/poke.php) and the update host
// (https://prisanix.example/app/...), so PrisaNix can run on a machine without either.
// Players and pins come from a JSON file ({"Ash": "1234"}), read on each post so edits apply at
// once; usage is kept in a data file; weeks run from Monday 00:00 UTC; cap and warning are options
// (--cap, --warn, in seconds) so a cap can be reached in minutes. /app/ serves the files of the
// updates folder (--updates): windows.json and the package it names. stubs/run.sh starts it over
// HTTPS with a certificate of its own local CA.
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
IConfiguration config = builder.Configuration;
long cap = config.GetValue("cap", 10800L);
long warn = config.GetValue("warn", 900L);
string playersFile = config["players"] ?? "players.json";
string dataFile = config["data"] ?? "league-data.json";
string updates = Path.GetFullPath(config["updates"] ?? "updates");
Directory.CreateDirectory(updates);

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var gate = new object();
// week id -> player -> device id -> what that device reported
var data = File.Exists(dataFile)
    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, Device>>>>(File.ReadAllText(dataFile), json)!
    : new Dictionary<string, Dictionary<string, Dictionary<string, Device>>>();

var app = builder.Build();

app.MapGet("/api/poke.php", (string? action) =>
{
    if (action != "state") return Error(400, "bad_action");
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    Week week = WeekOf(now);
    lock (gate)
    {
        var players = Players().Keys.Select(who =>
        {
            var devices = DevicesOf(week.Id, who);
            return new
            {
                who,
                seconds = devices.Values.Sum(d => d.Seconds + d.Offset),
                devices = devices.Select(d => new { deviceId = d.Key, seconds = d.Value.Seconds, offset = d.Value.Offset }),
            };
        }).ToList();
        return Results.Json(new { serverTime = now, week, capSeconds = cap, warnSeconds = warn, players }, json);
    }
});

app.MapPost("/api/poke.php", (string? action, Usage u) =>
{
    if (action != "usage") return Error(400, "bad_action");
    Dictionary<string, string> players = Players();
    string? who = players.Keys.FirstOrDefault(k => string.Equals(k, u.Who, StringComparison.OrdinalIgnoreCase));
    if (who == null) return Error(403, "bad_who");
    if (players[who] != u.Pin) return Error(403, "bad_pin");
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    if (u.WeekId != WeekOf(now).Id && u.WeekId != WeekOf(now - Week.Seconds).Id) return Error(409, "bad_week");
    if (string.IsNullOrEmpty(u.DeviceId) || u.Seconds < 0) return Error(400, "bad_usage");

    lock (gate)
    {
        var devices = DevicesOf(u.WeekId, who, create: true);
        Device device = devices.TryGetValue(u.DeviceId, out Device? known) ? known : devices[u.DeviceId] = new Device();
        // A device that reports less than it had (its log was lost) keeps its time as an offset.
        if (u.Seconds < device.Seconds)
            device.Offset = Math.Max(device.Offset, device.Seconds + device.Offset - u.Seconds);
        device.Seconds = u.Seconds;
        device.Label = u.Label;
        device.Paused = u.Paused;
        device.TrackingOk = u.TrackingOk;
        File.WriteAllText(dataFile, JsonSerializer.Serialize(data, json));
        Console.WriteLine($"usage {u.WeekId} {who}/{u.Label}: {u.Seconds}s offset {device.Offset}s paused={u.Paused} tracking={u.TrackingOk}");
        return Results.Json(new
        {
            weekId = u.WeekId,
            capSeconds = cap,
            warnSeconds = warn,
            deviceOffset = device.Offset,
            total = devices.Values.Sum(d => d.Seconds + d.Offset),
        }, json);
    }
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updates),
    RequestPath = "/app",
    ServeUnknownFileTypes = true,
});

app.Run();

Dictionary<string, string> Players() =>
    JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(playersFile)) ?? [];

Dictionary<string, Device> DevicesOf(string weekId, string who, bool create = false)
{
    if (!data.TryGetValue(weekId, out var week))
    {
        week = [];
        if (create) data[weekId] = week;
    }
    if (!week.TryGetValue(who, out var devices))
    {
        devices = [];
        if (create) week[who] = devices;
    }
    return devices;
}

static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

static Week WeekOf(long unixSeconds)
{
    DateTime day = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.Date;
    DateTime monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    long start = new DateTimeOffset(monday, TimeSpan.Zero).ToUnixTimeSeconds();
    return new Week(monday.ToString("yyyy-MM-dd"), start, start + Week.Seconds);
}

record Week(string Id, long Start, long End)
{
    public const long Seconds = 7 * 86_400L;
}

sealed class Device
{
    public long Seconds { get; set; }
    public long Offset { get; set; }
    public string? Label { get; set; }
    public bool Paused { get; set; }
    public bool TrackingOk { get; set; }
}

sealed record Usage(string Who, string Pin, string DeviceId, string Label, string WeekId, long Seconds, bool TrackingOk, bool Paused);
