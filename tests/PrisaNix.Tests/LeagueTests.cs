/*
 * Tests for the league client side against canned JSON. They cover reading state and posting usage
 * through ApiClient, and the forms a failure takes in ApiResult. They also split the server's
 * totals into this device and the others, and work out the remaining budget. Duration text, the
 * game folder guard and the player name rule are tested too.
 */
using System.Net;
using System.Net.Http;
using PrisaNix.Core;

namespace PrisaNix.Tests;

public class LeagueTests
{
    const string Url = "https://league.example/api/poke.php";

    /// <summary>
    /// Ash's total of 5000 is pc 1000 + offset 500 plus laptop 3500, the numbers the ServerView
    /// asserts below rely on.
    /// </summary>
    const string State = """
        {"serverTime":1797210000,"week":{"id":"2026-12-14","start":1797206400,"end":1797811200},
         "capSeconds":10800,"warnSeconds":900,
         "players":[{"who":"Ash","seconds":5000,"devices":[{"deviceId":"pc","seconds":1000,"offset":500},{"deviceId":"laptop","seconds":3500,"offset":0}]}]}
        """;

    [Fact]
    public async Task Reads_the_state_and_posts_usage()
    {
        // A GET gets the state; any other method gets the usage reply, so one handler serves both
        // calls.
        var handler = new Handler(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(r.Method == HttpMethod.Get ? State
                : """{"weekId":"2026-12-14","capSeconds":7200,"warnSeconds":600,"deviceOffset":500,"total":5200}"""),
        });
        using var api = new ApiClient(Url, handler, "PrisaNix-Windows/1.2.0");

        ApiResult<StateResponse> state = await api.GetStateAsync();
        Assert.True(state.Ok);
        Assert.Equal("2026-12-14", state.Value!.Week!.Id);
        Assert.Equal(3500, state.Value.Players[0].Devices[1].Seconds);

        ApiResult<UsageResponse> usage = await api.PostUsageAsync(new UsageRequest { Who = "Ash", Pin = "1234", DeviceId = "pc", WeekId = "2026-12-14", Seconds = 1200, TrackingOk = true });
        Assert.True(usage.Ok);
        Assert.Equal(5200, usage.Value!.Total);
        // The action is sent as a query parameter appended to the base URL.
        Assert.Equal(Url + "?action=state", handler.Seen[0].Request.RequestUri!.AbsoluteUri);
        Assert.Equal(Url + "?action=usage", handler.Seen[1].Request.RequestUri!.AbsoluteUri);
        // The body is camelCase JSON written with a space after each colon, which these substring
        // checks depend on.
        Assert.Contains("\"deviceId\": \"pc\"", handler.Seen[1].Body);
        Assert.Contains("\"trackingOk\": true", handler.Seen[1].Body);
    }

    [Fact]
    public async Task Failures_come_back_as_results()
    {
        using var refused = new ApiClient(Url, Handler.Json(HttpStatusCode.Forbidden, """{"error":"bad_pin"}"""), "t");
        ApiResult<UsageResponse> pin = await refused.PostUsageAsync(new UsageRequest());
        // A 403 carries the server's error code from the JSON body into Error.
        Assert.Equal((false, 403, "bad_pin"), (pin.Ok, pin.Status, pin.Error));

        using var down = new ApiClient(Url, new Handler(_ => throw new HttpRequestException("no route")), "t");
        ApiResult<StateResponse> offline = await down.GetStateAsync();
        // A transport exception gives status 0 instead of throwing.
        Assert.Equal((false, 0), (offline.Ok, offline.Status));

        using var garbled = new ApiClient(Url, Handler.Json(HttpStatusCode.OK, "<html>"), "t");
        ApiResult<StateResponse> bad = await garbled.GetStateAsync();
        // A 200 whose body is not JSON is still a failure, keeping its status and an error text.
        Assert.Equal((false, 200), (bad.Ok, bad.Status));
        Assert.NotNull(bad.Error);
    }

    [Fact]
    public void The_server_view_splits_this_device_from_the_others()
    {
        StateResponse state = System.Text.Json.JsonSerializer.Deserialize<StateResponse>(State, Json.Options)!;
        // Player names match without case: pc's offset 500 is its own, and others are laptop's
        // 3500.
        Assert.Equal(new ServerView("2026-12-14", 500, 3500), ServerView.FromState(state, "ash", "pc"));
        // For a device the server does not know, own offset is 0 and others is the player's whole
        // 5000.
        Assert.Equal(new ServerView("2026-12-14", 0, 5000), ServerView.FromState(state, "Ash", "new-device"));
        Assert.Equal(new ServerView("2026-12-14", 0, 0), ServerView.FromState(state, "Misty", "pc"));
        // No player, or a state without a week, gives no view.
        Assert.Null(ServerView.FromState(state, null, "pc"));
        Assert.Null(ServerView.FromState(new StateResponse(), "Ash", "pc"));

        var answer = new UsageResponse { WeekId = "2026-12-14", DeviceOffset = 500, Total = 5200 };
        // Others = total minus this device's seconds and offset: 5200 − 1200 − 500 = 3500.
        Assert.Equal(new ServerView("2026-12-14", 500, 3500), ServerView.FromUsage(answer, 1200, null));
        // 5200 − 9000 − 500 is negative, so others is clamped to 0.
        Assert.Equal(0, ServerView.FromUsage(answer, 9000, null).Others);
    }

    [Fact]
    public void The_budget_adds_offset_and_other_devices_of_the_same_week_only()
    {
        var view = new ServerView("2026-12-14", 0, 3000);
        Assert.Equal(new BudgetResult(1000, 9800, false), Budget.Compute(null, "2026-12-14", 1000, 10800, 0));
        // Used = local 1000 + offset 500 + others 3000 = 4500, leaving 10800 − 4500 = 6300.
        Assert.Equal(new BudgetResult(4500, 6300, false), Budget.Compute(view, "2026-12-14", 1000, 10800, 500));
        // A view of another week is ignored, and the negative offset adds nothing here, so only
        // the local 1000 counts.
        Assert.Equal(new BudgetResult(1000, 9800, false), Budget.Compute(view, "2026-12-21", 1000, 10800, -50));
        // 8000 + 3000 = 11000 passes the cap: remaining stops at 0 and the flag is set.
        Assert.Equal(new BudgetResult(11000, 0, true), Budget.Compute(view, "2026-12-14", 8000, 10800, 0));
    }

    [Theory]
    [InlineData(-5, "0s")]
    [InlineData(59, "59s")]
    [InlineData(60, "1m")]
    [InlineData(3599, "59m")]
    [InlineData(3600, "1h 00m")]
    [InlineData(10795, "2h 59m")]
    [InlineData(86399, "23h 59m")]
    [InlineData(187200, "2d 4h")]
    public void Durations_read_at_each_unit(long seconds, string text) => Assert.Equal(text, TimeText.Duration(seconds));

    [Fact]
    public void Only_the_games_own_folder_is_accepted()
    {
        string home = Path.Combine(Path.GetTempPath(), "home");
        string[] folders = [home, Path.Combine(home, "Desktop")];
        string[] trees = [Path.Combine(Path.GetTempPath(), "Windows")];
        // A folder under home is accepted; a drive root is not.
        Assert.True(GameFolderGuard.IsSafe(Path.Combine(home, "PokeOne"), folders, trees));
        Assert.False(GameFolderGuard.IsSafe(Path.GetPathRoot(home)!, folders, trees));
        // The Desktop folder itself is refused even with other letter case and a trailing
        // separator.
        Assert.False(GameFolderGuard.IsSafe(Path.Combine(home, "DESKTOP") + Path.DirectorySeparatorChar, folders, trees));
        // Anything under a protected tree is refused regardless of case, yet a sibling that merely
        // shares the name prefix is accepted, so matching is by path segment.
        Assert.False(GameFolderGuard.IsSafe(Path.Combine(Path.GetTempPath(), "windows", "Games"), folders, trees));
        Assert.True(GameFolderGuard.IsSafe(Path.Combine(Path.GetTempPath(), "WindowsGames"), folders, trees));
    }

    [Fact]
    public void Player_names_are_checked()
    {
        // Letters, digits, spaces, dots, underscores and hyphens pass; blank names, slashes and a
        // 33-character name fail.
        Assert.True(Rules.IsPlayer("Ash K. the_2nd-best"));
        Assert.False(Rules.IsPlayer("  "));
        Assert.False(Rules.IsPlayer("Ash/../x"));
        Assert.False(Rules.IsPlayer(new string('a', 33)));
    }
}
