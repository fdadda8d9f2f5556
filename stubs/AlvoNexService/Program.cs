// Stand-in for the AlvoNex cloud service, a sign-in service: the session API that AlvoNexClient
// calls, push approvals that a user decides on the phone page (/phone), and the verification
// frame of the connector's login page. Enrolled users, with their push token, hardware token code
// and bypass codes, come from users.json. Not part of the connector.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Util.Security;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = app.Configuration["AlvoNex:ApiKey"];
var applicationId = app.Configuration["AlvoNex:ApplicationId"];
var users = JsonSerializer.Deserialize<Dictionary<string, Enrolment>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
var sessions = new ConcurrentDictionary<string, Session>();
var requestTokens = new RequestTokenGenerator(Encoding.UTF8.GetBytes(apiKey));
var responseTokens = new ResponseTokenGenerator(Encoding.UTF8.GetBytes(apiKey));

IResult Error(int status, string code, string message) =>
    Results.Json(new { errors = new[] { new { code, message } } }, statusCode: status);

IResult Unauthorized() => Error(401, "api.error.unauthorized", "The API key is not valid for this application.");

IResult InvalidRequest() => Results.Content("<p>This sign-in request is not valid.</p>", "text/html", null, 400);

bool Authorized(HttpRequest request, string application) =>
    request.Headers.Authorization == $"AlvoNex key=\"{apiKey}\"" && application == applicationId;

IResult Json(Session session, int status) => Results.Json(new { id = session.Id, state = session.State }, statusCode: status);

app.MapPost("/api/applications/{application}/sessions", async (string application, HttpRequest request) => {
    if (!Authorized(request, application)) {
        return Unauthorized();
    }
    var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
    var username = body.GetProperty("user").GetProperty("username").GetString();
    if (!users.TryGetValue(username, out var user)) {
        return Error(404, "api.error.notfound.domain.user", $"{username} is not enrolled.");
    }
    var state = "pending";
    if (body.TryGetProperty("bypasscode", out var bypassCode)) {
        lock (user) {
            if (!user.BypassCodes.Remove(bypassCode.GetString())) {
                return Error(400, "api.error.bypasscodes.invalid", "The bypass code is not valid.");
            }
        }
        state = "approved";
    } else if (body.TryGetProperty("otp", out var otp) ? user.Otp == null : !user.Token) {
        return Error(404, "api.error.notfound.token", $"{username} has no token.");
    } else if (otp.ValueKind == JsonValueKind.String) {
        if (otp.GetString() != user.Otp) {
            return Error(400, "api.error.hardware.token.invalid", "The hardware token code is not valid.");
        }
        state = "approved";
    }
    var session = new Session { Id = Guid.NewGuid().ToString("N"), Username = username, State = state };
    sessions[session.Id] = session;
    return Json(session, 201);
});

app.MapGet("/api/applications/{application}/sessions/{id}", (string application, string id, HttpRequest request) =>
    !Authorized(request, application) ? Unauthorized()
    : sessions.TryGetValue(id, out var session) ? Json(session, 200) : Error(404, "api.error.notfound.session", "No such session."));

// The user's phone: pending push approvals, each approved or denied by the user.
app.MapGet("/phone", () => Results.Content("<!DOCTYPE html><html><head><title>AlvoNex phone</title></head><body><h1>Sign-in requests</h1>" +
    string.Concat(sessions.Values.Where(s => s.State == "pending").Select(s =>
        $"<form method=\"post\" action=\"/phone/{s.Id}\">{WebUtility.HtmlEncode(s.Username)} " +
        "<button name=\"decision\" value=\"approved\">Approve</button> <button name=\"decision\" value=\"denied\">Deny</button></form>")) +
    "</body></html>", "text/html"));

app.MapPost("/phone/{id}", (string id, HttpRequest request) => {
    if (sessions.TryGetValue(id, out var session) && session.State == "pending" && request.Form["decision"] is var decision && (decision == "approved" || decision == "denied")) {
        session.State = decision;
    }
    return Results.Redirect("/phone");
});

// The verification frame: it shows who signs in and, on approval, hands the login page a
// response token for the request token it was given.
app.MapGet("/iframe/u/{application}", (string application, string token) => {
    var request = Verify(application, token);
    return request == null ? InvalidRequest() : Results.Content(
        "<!DOCTYPE html><html><head><title>AlvoNex</title></head><body>" +
        $"<p>Sign in as <b>{WebUtility.HtmlEncode(request.Username)}</b> to {WebUtility.HtmlEncode(application)}?</p>" +
        $"<form method=\"post\"><input type=\"hidden\" name=\"token\" value=\"{WebUtility.HtmlEncode(token)}\" /><button>Approve</button> " +
        "<button type=\"button\" onclick=\"parent.postMessage({ cancel: true }, '*')\">Cancel</button></form></body></html>", "text/html");
});

app.MapPost("/iframe/u/{application}", (string application, HttpRequest request) => {
    var token = Verify(application, request.Form["token"]);
    if (token == null) {
        return InvalidRequest();
    }
    var response = responseTokens.Generate(new ResponseToken { Nonce = token.Nonce, ApplicationId = token.ApplicationId, Username = token.Username }, DateTime.UtcNow);
    return Results.Content($"<script>parent.postMessage({{ responseToken: '{response}' }}, '*');</script>", "text/html");
});

RequestToken Verify(string application, string token) {
    try {
        var request = requestTokens.Extract(token, DateTime.UtcNow, TimeSpan.FromMinutes(5));
        return request.ApplicationId == application && application == applicationId ? request : null;
    } catch (JsonTokenGeneratorException) {
        return null;
    }
}

app.Run();

class Enrolment {
    public bool Token { get; set; }
    public string Otp { get; set; }
    public List<string> BypassCodes { get; set; }
}

class Session {
    public string Id;
    public string Username;
    public volatile string State;
}
