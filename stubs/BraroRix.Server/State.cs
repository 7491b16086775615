// Stand-in BraroRix server: the in-memory state and the small helpers that the endpoints share.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BraroRix.Server
{
    /// <summary>
    /// An account from accounts.json; Password is null for a social (Google) account
    /// </summary>
    internal sealed record Account(string Email, string? Password, string Provider, bool EmailVerified);

    /// <summary>
    /// A plan from plans.json, served camelCase as SubscriptionPlan
    /// </summary>
    internal sealed record Plan(string Name, decimal Price, bool IsActive, string Description, string[] Features,
        string BillingFrequency, string IntervalDisplay, string Interval, int IntervalCount, string StripePriceId);

    /// <summary>
    /// What the stand-in knows about one account's billing and demo
    /// </summary>
    internal sealed class UserState
    {
        public string? PlanName;
        public DateTime? ExpiresAt;
        public bool AutoRenew;
        public bool HasCard;
        public bool HasUsedDemo;
        public bool IsActive => PlanName != null && ExpiresAt > DateTime.UtcNow;
    }

    /// <summary>
    /// A checkout page: Kind "subscription" (buys PlanName) or "card-setup" (puts a card on file)
    /// </summary>
    internal sealed record CheckoutSession(string Id, string Email, string Kind, string? PlanName)
    {
        public bool Completed { get; set; }
    }

    /// <summary>
    /// An interview session (demo or not) and the document types uploaded to it
    /// </summary>
    internal sealed record InterviewSession(string Id, string Email, bool IsDemo, DateTime? ExpiresAt)
    {
        public List<string> DocumentTypes { get; } = new();
    }

    /// <summary>
    /// All the state of one stand-in server instance. Every StandInServer.Create makes a fresh one;
    /// handlers lock the instance around every read or change.
    /// </summary>
    internal sealed class ServerState
    {
        public const int DirectClarifyQuota = 10;

        public required Account[] Accounts { get; init; }
        public required Plan[] Plans { get; init; }
        public Dictionary<string, string> Tokens { get; } = new();             // live token -> email
        public Dictionary<string, string> InvalidatedTokens { get; } = new();  // token replaced by a newer login -> email
        public Dictionary<string, string> LatestToken { get; } = new(StringComparer.OrdinalIgnoreCase); // email -> live token
        public Dictionary<string, UserState> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CheckoutSession> Checkouts { get; } = new();
        public Dictionary<string, InterviewSession> Sessions { get; } = new();
        public Dictionary<string, int> ClarifyRemaining { get; } = new();      // token -> direct-clarify requests left
        public Dictionary<string, string> Questions { get; } = new();          // questionId -> question text

        /// <summary>
        /// A fresh state with the accounts and plans read from the data files in dir
        /// </summary>
        public static ServerState Load(string dir)
        {
            return new ServerState
            {
                Accounts = Read<Account[]>(Path.Combine(dir, "accounts.json")),
                Plans = Read<Plan[]>(Path.Combine(dir, "plans.json")),
            };
        }

        /// <summary>
        /// One data file, read with the envelope's JSON options
        /// </summary>
        private static T Read<T>(string path)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Api.Json) ?? throw new InvalidDataException($"Empty data file {path}");
        }

        /// <summary>
        /// The account with this email, ignoring letter case and surrounding spaces
        /// </summary>
        public Account? FindAccount(string email)
        {
            return Accounts.FirstOrDefault(a => a.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The active plan with this name, ignoring letter case
        /// </summary>
        public Plan? FindPlan(string? name)
        {
            return Plans.FirstOrDefault(p => p.IsActive && p.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The billing and demo state of this account, made on first use
        /// </summary>
        public UserState User(string email)
        {
            if (!Users.TryGetValue(email, out var u))
            {
                u = Users[email] = new UserState();
            }
            return u;
        }

        /// <summary>
        /// The caller's session with this id; an unknown id is created as a plain (non-demo) session when create is set.
        /// Null when the session belongs to another account, or is unknown and create is not set.
        /// </summary>
        public InterviewSession? SessionOf(string email, string? id, bool create)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            if (Sessions.TryGetValue(id, out var s))
            {
                return s.Email.Equals(email, StringComparison.OrdinalIgnoreCase) ? s : null;
            }
            return create ? Sessions[id] = new InterviewSession(id, email, false, null) : null;
        }
    }

    /// <summary>
    /// The { success, data, error } envelope, JSON reading and small text helpers
    /// </summary>
    internal static class Api
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // still escapes control characters, so one event stays one line
        };

        /// <summary>
        /// A successful envelope around data
        /// </summary>
        public static IResult Ok(object? data)
        {
            return Results.Json(new { success = true, data, error = (string?)null }, Json);
        }

        /// <summary>
        /// A failed envelope with this status and error code
        /// </summary>
        public static IResult Fail(int status, string error)
        {
            return Results.Json(new { success = false, data = (object?)null, error }, Json, statusCode: status);
        }

        /// <summary>
        /// A plain HTML page for a browser: a title, a heading and one paragraph of (already encoded) text
        /// </summary>
        public static IResult Page(string title, string heading, string text)
        {
            return Results.Content(
                $"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{heading}</h1><p>{text}</p></body></html>",
                "text/html");
        }

        /// <summary>
        /// A new random id with this prefix
        /// </summary>
        public static string NewId(string prefix)
        {
            return prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        }

        /// <summary>
        /// The signed-in caller's email, set by the authorization step
        /// </summary>
        public static string Email(HttpContext ctx)
        {
            return (string)ctx.Items["email"]!;
        }

        /// <summary>
        /// The signed-in caller's token, set by the authorization step
        /// </summary>
        public static string Token(HttpContext ctx)
        {
            return (string)ctx.Items["token"]!;
        }

        /// <summary>
        /// The X-Session-ID header, or null when it is missing or empty
        /// </summary>
        public static string? SessionHeader(HttpContext ctx)
        {
            return NullIfEmpty(ctx.Request.Headers["X-Session-ID"].ToString());
        }

        /// <summary>
        /// The JSON body, or an Undefined element when the body is empty or not JSON
        /// </summary>
        public static async Task<JsonElement> ReadJson(HttpRequest request)
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(request.Body);
                return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return default;
            }
        }

        /// <summary>
        /// A property by name, ignoring letter case (the client's Newtonsoft sends PascalCase for some models)
        /// </summary>
        public static JsonElement Prop(this JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in e.EnumerateObject())
                {
                    if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return p.Value;
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// A property as text: strings as they are, numbers and booleans as written, anything else null
        /// </summary>
        public static string? Str(this JsonElement e, string name)
        {
            var v = e.Prop(name);
            return v.ValueKind switch
            {
                JsonValueKind.String => NullIfEmpty(v.GetString()),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
                _ => null,
            };
        }

        /// <summary>
        /// A multipart form field, or null when it is missing or empty
        /// </summary>
        public static string? Field(this IFormCollection form, string name)
        {
            return form.TryGetValue(name, out var v) ? NullIfEmpty(v.ToString()) : null;
        }

        /// <summary>
        /// Whether the text is "true" in any letter case
        /// </summary>
        public static bool IsTrue(string? value)
        {
            return bool.TryParse(value, out var b) && b;
        }

        /// <summary>
        /// Null for null, empty or white-space text, else the text
        /// </summary>
        public static string? NullIfEmpty(string? s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// A conversation history: an array of {"Item1": role, "Item2": content} (what-to-say) or {role, content} objects
        /// in any letter case, given as JSON or as a string holding JSON (multipart fields).
        /// </summary>
        public static List<(string Role, string Content)> History(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.String)
            {
                return History(e.GetString());
            }
            var list = new List<(string, string)>();
            if (e.ValueKind != JsonValueKind.Array)
            {
                return list;
            }
            foreach (var m in e.EnumerateArray())
            {
                list.Add((m.Str("role") ?? m.Str("item1") ?? "", m.Str("content") ?? m.Str("item2") ?? ""));
            }
            return list;
        }

        /// <summary>
        /// A conversation history given as JSON text; empty when the text is empty or not JSON
        /// </summary>
        public static List<(string Role, string Content)> History(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new();
            }
            try
            {
                using var doc = JsonDocument.Parse(json);
                return History(doc.RootElement.Clone());
            }
            catch (JsonException)
            {
                return new();
            }
        }

        /// <summary>
        /// The text in pieces of a few words; the pieces join back to the whole text
        /// </summary>
        public static IEnumerable<string> Pieces(string text, int wordsPerPiece = 5)
        {
            var words = text.Split(' ');
            for (var i = 0; i < words.Length; i += wordsPerPiece)
            {
                yield return string.Join(' ', words.Skip(i).Take(wordsPerPiece)) + (i + wordsPerPiece < words.Length ? " " : "");
            }
        }

        /// <summary>
        /// Starts a text/event-stream answer
        /// </summary>
        public static void StartEvents(HttpResponse response)
        {
            response.ContentType = "text/event-stream";
            response.Headers.CacheControl = "no-cache";
        }

        /// <summary>
        /// Writes one "data: {json}" event and flushes it to the client
        /// </summary>
        public static async Task Event(HttpResponse response, object payload)
        {
            await response.WriteAsync("data: " + JsonSerializer.Serialize(payload, Json) + "\n\n");
            await response.Body.FlushAsync();
        }
    }
}
