// Stand-in for the YooKassa CPQR API that YooKassaClient posts to: payment sessions kept in memory. There is no guest
// here to approve a payment, so a session in process becomes paid once its poll interval has passed.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var apiKey = app.Configuration["ApiKey"];
var sessions = new ConcurrentDictionary<string, Session>();
const int pollIntervalSeconds = 1, pollingWindowSeconds = 60;

app.MapPost("/cpqr/pos/payments/{action?}", async (string? action, HttpContext http) =>
{
    JsonObject? body = null;
    try { body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject; } catch (System.Text.Json.JsonException) { }
    var token = (string?)body?["session_token"];
    Session? session = null;
    var (code, answer) = Answer();
    Console.WriteLine($"{action ?? "create"} session={token} -> {code} state={session?.State.ToString() ?? "-"}");
    return code == 204 ? Results.NoContent() : Results.Json(answer, statusCode: code);

    (int, object?) Answer()
    {
        if (string.IsNullOrEmpty(apiKey) || http.Request.Headers["X-API-Key"] != apiKey)
            return (401, Error("UNAUTHORIZED", "Wrong or missing X-API-Key."));
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty((string?)body?["terminal_id"]))
            return (400, Error("BAD_REQUEST", "session_token and terminal_id are required."));
        var orderId = (string?)body?["pos_order_id"];
        if (action == null)
            session = sessions.GetOrAdd(token, _ => new Session(orderId, (string?)body?["amount"]));
        else if (!sessions.TryGetValue(token, out session))
            return (404, Error("SESSION_NOT_FOUND", "Unknown payment session."));
        lock (session)
        {
            switch (action)
            {
                case null when session.OrderId != orderId:
                    return (409, Error("SESSION_ALREADY_BOUND", "The session pays for another order."));
                case null when session.Created:
                    session.Created = false;
                    return (202, new { status = session.State, poll_interval_seconds = pollIntervalSeconds, polling_window = pollingWindowSeconds, amount = session.Amount });
                case null:
                    return (200, Status(session));
                case "status":
                    if (session.State == State.InProcess && DateTime.UtcNow - session.Since >= TimeSpan.FromSeconds(pollIntervalSeconds))
                        session.State = State.Paid;
                    return (200, Status(session));
                case "complete":
                    var final = (State?)(int?)body?["status"];
                    if (final is not (State.Success or State.Failure or State.Cancelled))
                        return (400, Error("BAD_REQUEST", "status must be Success, Failure or Cancelled."));
                    if (final == State.Success && session.State != State.Paid)
                        return (409, Error("INVALID_SESSION_STATE", $"The session is {session.State}."));
                    session.State = final.Value;
                    return (204, null);
                case "refund":
                    if (session.State != State.Success)
                        return (409, Error("REFUND_NOT_ALLOWED", $"The session is {session.State}."));
                    session.State = State.Refunded;
                    return (204, null);
                default:
                    return (404, Error("NOT_FOUND", "Unknown route."));
            }
        }
    }
});

app.Run();

static object Error(string code, string message) => new { code, message };

static object Status(Session session) => new
{
    status = session.State,
    poll_interval_seconds = session.State == State.InProcess ? pollIntervalSeconds : (int?)null,
    amount = session.Amount,
};

/// <summary>ApiPaymentStatus's numbers, which the statuses travel as; Refunded is this stand-in's own.</summary>
internal enum State { InProcess, Paid, Success, Failure, Cancelled, Refunded }

internal sealed class Session(string? orderId, string? amount)
{
    public string? OrderId { get; } = orderId;
    public string? Amount { get; } = amount;
    public DateTime Since { get; } = DateTime.UtcNow;
    public State State { get; set; }
    public bool Created { get; set; } = true;
}
