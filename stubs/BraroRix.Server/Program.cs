// STAND-IN for the BraroRix server. This is NOT the real BraroRix server: it is a small local imitation of the API
// that ProxyClient calls, so the client can be developed and tested without the real one. Accounts and plans come
// from accounts.json and plans.json beside the assembly; everything else lives in memory and is lost when it stops.
// It takes no payment: checkout pages only say so, and a test completes them through POST /test/complete-session/{id}.
// Answers are plain texts built from the request, not AI.
//
// Every JSON answer is the envelope ProxyClient reads: { "success": bool, "data": ..., "error": string|null }.
// Streaming answers are "data: {json}" lines, as the client reads them.
using System.Net;

namespace BraroRix.Server
{
    public static class StandInServer
    {
        public const string DefaultUrl = "http://localhost:5080";

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// Builds a stand-in server with fresh state. Listens on --urls / ASPNETCORE_URLS when given, else on
        /// http://localhost:5080. Tests host it in-process: Create(new[] { "--urls", "http://127.0.0.1:0" }),
        /// await app.StartAsync(), then read the bound address from app.Urls.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

            var app = builder.Build();
            var state = ServerState.Load(AppContext.BaseDirectory);

            app.Use(async (ctx, next) =>
            {
                try
                {
                    if (await Authorize(ctx, state))
                    {
                        await next(ctx);
                    }
                }
                catch (Exception ex) when (!ctx.Response.HasStarted && ex is not OperationCanceledException)
                {
                    app.Logger.LogError(ex, "Unhandled error in {Path}", ctx.Request.Path);
                    await Api.Fail(500, "INTERNAL_ERROR").ExecuteAsync(ctx);
                }
            });

            MapAuth(app, state);
            MapBilling(app, state);
            MapDownloads(app);
            InterviewEndpoints.Map(app, state);
            app.MapFallback(() => Api.Fail(404, "NOT_FOUND"));
            return app;
        }

        /// <summary>
        /// Every /api call except login and forgot-password needs a live Bearer token. A token replaced by a newer login
        /// of the same account gets the SESSION_INVALIDATED answer the client looks for (code and message, plus the envelope).
        /// </summary>
        private static async Task<bool> Authorize(HttpContext ctx, ServerState state)
        {
            var path = ctx.Request.Path;
            if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/auth/login") || path.StartsWithSegments("/api/auth/forgot-password"))
            {
                return true;
            }

            var header = ctx.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            string? email;
            bool invalidated;
            lock (state)
            {
                invalidated = state.InvalidatedTokens.ContainsKey(token);
                state.Tokens.TryGetValue(token, out email);
            }

            if (invalidated)
            {
                const string message = "You have been logged out because you logged in from another device.";
                await Results.Json(new { success = false, data = (object?)null, error = message, code = "SESSION_INVALIDATED", message },
                    Api.Json, statusCode: 401).ExecuteAsync(ctx);
                return false;
            }
            if (email == null)
            {
                await Api.Fail(401, "UNAUTHORIZED").ExecuteAsync(ctx);
                return false;
            }
            ctx.Items["email"] = email;
            ctx.Items["token"] = token;
            return true;
        }

        /// <summary>
        /// Login (one live token per account) and forgot-password, with the error codes the client shows
        /// </summary>
        private static void MapAuth(WebApplication app, ServerState state)
        {
            app.MapPost("/api/auth/login", async (HttpRequest req) =>
            {
                var body = await Api.ReadJson(req);
                var email = body.Str("email");
                var password = body.Prop("password").ValueKind == System.Text.Json.JsonValueKind.String ? body.Prop("password").GetString() : null;
                if (email == null || string.IsNullOrEmpty(password))
                {
                    return Api.Fail(400, "EMAIL_AND_PASSWORD_REQUIRED");
                }

                var account = state.FindAccount(email);
                if (account == null)
                {
                    return Api.Fail(401, "INVALID_CREDENTIALS");
                }
                if (account.Password == null)
                {
                    return Api.Fail(401, "SOCIAL_AUTH_USER"); // signs in with Google, has no password
                }
                if (account.Password != password)
                {
                    return Api.Fail(401, "INVALID_CREDENTIALS");
                }
                if (!account.EmailVerified)
                {
                    return Api.Fail(403, "EMAIL_NOT_VERIFIED");
                }

                var token = Api.NewId("");
                lock (state)
                {
                    // One live token per account: the previous one is invalidated
                    if (state.LatestToken.TryGetValue(account.Email, out var old) && state.Tokens.Remove(old))
                    {
                        state.InvalidatedTokens[old] = account.Email;
                    }
                    state.Tokens[token] = account.Email;
                    state.LatestToken[account.Email] = token;
                }
                return Api.Ok(new { token });
            });

            app.MapPost("/api/auth/forgot-password", async (HttpRequest req) =>
            {
                var email = (await Api.ReadJson(req)).Str("email");
                if (email == null)
                {
                    return Api.Fail(400, "EMAIL_REQUIRED");
                }
                var account = state.FindAccount(email);
                if (account == null)
                {
                    return Api.Fail(404, "USER_NOT_FOUND");
                }
                if (account.Password == null)
                {
                    return Api.Fail(400, "SOCIAL_AUTH_USER");
                }
                if (!account.EmailVerified)
                {
                    return Api.Fail(403, "EMAIL_NOT_VERIFIED");
                }
                return Api.Ok(new { message = "Password reset instructions have been sent (the stand-in sends no email)." });
            });
        }

        /// <summary>
        /// Plans, subscription status, checkout and card setup. Billing answers unpaid: nothing activates until a test
        /// calls the test-only endpoints
        /// </summary>
        private static void MapBilling(WebApplication app, ServerState state)
        {
            app.MapGet("/api/subscription/plans", () => Api.Ok(state.Plans));

            app.MapGet("/api/subscriptions/status", (HttpContext ctx) =>
            {
                lock (state)
                {
                    var u = state.User(Api.Email(ctx));
                    return Api.Ok(new
                    {
                        isActive = u.IsActive, planId = u.IsActive ? u.PlanName : null, expiresAt = u.IsActive ? u.ExpiresAt : null,
                        autoRenew = u.IsActive && u.AutoRenew, demoEnabled = true,
                        hasUsedDemoSession = u.HasUsedDemo, isDeviceEligibleForDemo = !u.HasUsedDemo,
                    });
                }
            });

            app.MapPost("/api/subscription/create-checkout-session", async (HttpContext ctx) =>
            {
                var plan = state.FindPlan((await Api.ReadJson(ctx.Request)).Str("planId"));
                if (plan == null)
                {
                    return Api.Fail(400, "PLAN_NOT_FOUND");
                }
                lock (state)
                {
                    if (state.User(Api.Email(ctx)).IsActive)
                    {
                        return Api.Fail(409, "ALREADY_SUBSCRIBED");
                    }
                    var cs = NewCheckout(state, Api.Email(ctx), "subscription", plan.Name);
                    return Api.Ok(new { url = CheckoutUrl(ctx.Request, cs.Id), sessionId = cs.Id });
                }
            });

            app.MapPost("/api/subscriptions/disable-auto-renewal", (HttpContext ctx) =>
            {
                lock (state)
                {
                    var u = state.User(Api.Email(ctx));
                    if (!u.IsActive)
                    {
                        return Api.Fail(400, "NO_ACTIVE_SUBSCRIPTION");
                    }
                    u.AutoRenew = false;
                    return Api.Ok(new { message = $"Auto-renewal is off; your {u.PlanName} plan stays active until it expires.", expiresAt = u.ExpiresAt });
                }
            });

            app.MapGet("/api/payments/config", () => Api.Ok(new { publishableKey = "pk_test_STAND_IN_FAKE_KEY_NOT_FOR_PAYMENTS" }));

            app.MapPost("/api/payments/create-setup-intent", async (HttpRequest req) =>
            {
                if (state.FindPlan((await Api.ReadJson(req)).Str("planId")) == null)
                {
                    return Api.Fail(400, "PLAN_NOT_FOUND");
                }
                return Api.Ok(new { clientSecret = Api.NewId("seti_standin_") + "_secret_fake" });
            });

            // Billing answers unpaid: there is no payment processor behind the stand-in
            app.MapPost("/api/payments/create-subscription", () => Api.Fail(402, "PAYMENT_NOT_AVAILABLE"));

            app.MapGet("/api/payments/verify-card", (HttpContext ctx) =>
            {
                lock (state)
                {
                    return Api.Ok(new { hasValidCard = state.User(Api.Email(ctx)).HasCard });
                }
            });

            app.MapPost("/api/payments/setup-card-for-demo", (HttpContext ctx) =>
            {
                lock (state)
                {
                    var cs = NewCheckout(state, Api.Email(ctx), "card-setup", null);
                    return Api.Ok(new { checkoutUrl = CheckoutUrl(ctx.Request, cs.Id), sessionId = cs.Id });
                }
            });

            app.MapGet("/api/payments/verify-card-setup/{id}", (HttpContext ctx, string id) =>
            {
                lock (state)
                {
                    if (!state.Checkouts.TryGetValue(id, out var cs) || cs.Kind != "card-setup" || cs.Email != Api.Email(ctx))
                    {
                        return Api.Fail(404, "SETUP_SESSION_NOT_FOUND");
                    }
                    return Api.Ok(new { cardAdded = cs.Completed });
                }
            });

            // The checkout page a browser opens: it takes no payment and completes nothing
            app.MapGet("/checkout/{id}", (string id) =>
            {
                lock (state)
                {
                    if (!state.Checkouts.ContainsKey(id))
                    {
                        return Api.Fail(404, "CHECKOUT_SESSION_NOT_FOUND");
                    }
                }
                return Api.Page("BraroRix stand-in checkout", "No payment taken",
                    "This is the BraroRix stand-in server, not the real one. It takes no payment " +
                    $"and stores no card details. Checkout session {WebUtility.HtmlEncode(id)} stays open.");
            });

            // TEST-ONLY endpoint: not part of the real BraroRix API. A test calls it in place of a customer finishing a
            // checkout page: a "subscription" session activates that account's plan for 30 days, a "card-setup" session
            // puts a card on file.
            app.MapPost("/test/complete-session/{sessionId}", (string sessionId) =>
            {
                lock (state)
                {
                    if (!state.Checkouts.TryGetValue(sessionId, out var cs))
                    {
                        return Api.Fail(404, "CHECKOUT_SESSION_NOT_FOUND");
                    }
                    cs.Completed = true;
                    var u = state.User(cs.Email);
                    if (cs.Kind == "subscription")
                    {
                        u.PlanName = cs.PlanName;
                        u.ExpiresAt = DateTime.UtcNow.AddDays(30);
                        u.AutoRenew = true;
                    }
                    else
                    {
                        u.HasCard = true;
                    }
                    return Api.Ok(new { sessionId, kind = cs.Kind, planId = cs.PlanName, expiresAt = u.ExpiresAt, hasValidCard = u.HasCard });
                }
            });

            // TEST-ONLY endpoint: not part of the real BraroRix API. Forgets every account's billing, demo and sessions, so that
            // each test starts from an unpaid account with no card on file
            app.MapPost("/test/reset", () =>
            {
                lock (state)
                {
                    state.Users.Clear();
                    state.Checkouts.Clear();
                    state.Sessions.Clear();
                    state.ClarifyRemaining.Clear();
                    state.Questions.Clear();
                }
                return Api.Ok(new { });
            });
        }

        /// <summary>
        /// The update download that UpgradeWindow opens (ProxyClient's INSTALLER_URL): the stand-in has no installer to give
        /// </summary>
        private static void MapDownloads(WebApplication app)
        {
            app.MapGet("/download/installer", () => Api.Page("BraroRix stand-in download", "No installer here",
                "This is the BraroRix stand-in server, not the real one. It has no installer to download."));
        }

        /// <summary>
        /// A new checkout session of the given kind for this account
        /// </summary>
        private static CheckoutSession NewCheckout(ServerState state, string email, string kind, string? planName)
        {
            var cs = new CheckoutSession(Api.NewId("cs_standin_"), email, kind, planName);
            state.Checkouts[cs.Id] = cs;
            return cs;
        }

        /// <summary>
        /// A checkout page on this same server, as the caller reached it
        /// </summary>
        private static string CheckoutUrl(HttpRequest req, string id)
        {
            return $"{req.Scheme}://{req.Host}/checkout/{id}";
        }
    }
}
