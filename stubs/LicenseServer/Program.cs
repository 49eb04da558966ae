// Stand-in for the licence server, which is not in this repository and is not rebuilt. It listens
// on 127.0.0.1 at the port its first argument gives and refuses every request with a 4xx
// { error, message }, as the real server does for a key it doesn't accept. It never makes a key
// or a token, so nothing gets past the app's licence check through it.
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/api/validate", async (HttpRequest request) =>
    Refuse(await request.ReadFromJsonAsync<LicenseRequest>(), 403, "unknown_key", "This license isn't recognised."));
app.MapPost("/api/activate", async (HttpRequest request) =>
    Refuse(await request.ReadFromJsonAsync<LicenseRequest>(), 403, "unknown_key", "The license code {0} isn't valid."));
app.MapPost("/api/deactivate", async (HttpRequest request) =>
    Refuse(await request.ReadFromJsonAsync<LicenseRequest>(), 404, "not_activated", "The license code {0} isn't activated on this computer."));

app.Run();

static IResult Refuse(LicenseRequest? request, int status, string error, string message)
{
    Console.WriteLine($"{status} {error}: key {request?.Key}, machine {request?.Machine}");
    return Results.Json(new { error, message = string.Format(message, request?.Key) }, statusCode: status);
}

internal sealed record LicenseRequest(string? Key, string? Machine, string? Name, string? Version);
