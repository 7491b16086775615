// Stand-in BraroRix server: demo and interview sessions, document uploads, and the answer endpoints.
// The answers are plain texts computed from the request (no AI), streamed the way ProxyClient reads them.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraroRix.Server
{
    internal static class InterviewEndpoints
    {
        public const int DemoMinutes = 10;

        /// <summary>
        /// Questions of fewer words than this get clarifying questions instead of an answer on /api/interview/question
        /// </summary>
        public const int MinQuestionWords = 4;

        /// <summary>
        /// Maps the session, upload and answer endpoints
        /// </summary>
        public static void Map(WebApplication app, ServerState state)
        {
            MapSessions(app, state);
            MapAnswers(app, state);
        }

        /// <summary>
        /// Demo sessions (start, status, end), session restart, and document and embedding uploads
        /// </summary>
        private static void MapSessions(WebApplication app, ServerState state)
        {
            app.MapPost("/api/demo/start", (HttpContext ctx) =>
            {
                var email = Api.Email(ctx);
                lock (state)
                {
                    var u = state.User(email);
                    if (!u.HasCard)
                    {
                        return Api.Fail(402, "CARD_REQUIRED");
                    }
                    if (u.HasUsedDemo)
                    {
                        return Api.Fail(403, "DEMO_ALREADY_USED");
                    }
                    u.HasUsedDemo = true;
                    var s = new InterviewSession(Api.NewId("sess_"), email, true, DateTime.UtcNow.AddMinutes(DemoMinutes));
                    state.Sessions[s.Id] = s;
                    return Api.Ok(new
                    {
                        sessionId = s.Id, isDemoSession = true, durationMinutes = DemoMinutes, expiresAt = s.ExpiresAt,
                        message = $"Demo session started: {DemoMinutes} minutes, answers limited to 500 tokens.",
                        restrictions = new { maxTokensPerResponse = 500 },
                    });
                }
            });

            app.MapGet("/api/demo/status", (HttpContext ctx) =>
            {
                lock (state)
                {
                    var s = state.SessionOf(Api.Email(ctx), Api.SessionHeader(ctx), create: false);
                    if (s is not { IsDemo: true })
                    {
                        return Api.Fail(404, "SESSION_NOT_FOUND");
                    }
                    var left = s.ExpiresAt!.Value - DateTime.UtcNow;
                    var remainingMinutes = (int)Math.Max(0, Math.Ceiling(left.TotalMinutes));
                    return Api.Ok(new { sessionId = s.Id, remainingMinutes, expiresAt = s.ExpiresAt, isExpired = left <= TimeSpan.Zero });
                }
            });

            app.MapPost("/api/demo/end", (HttpContext ctx) =>
            {
                lock (state)
                {
                    var s = state.SessionOf(Api.Email(ctx), Api.SessionHeader(ctx), create: false);
                    if (s is not { IsDemo: true })
                    {
                        return Api.Fail(404, "SESSION_NOT_FOUND");
                    }
                    state.Sessions.Remove(s.Id);
                    return Api.Ok(new { sessionId = s.Id, message = "Demo session ended." });
                }
            });

            // A new session id that keeps the old session's documents (and, for a demo, its expiry)
            app.MapPost("/api/sessions/restart", (HttpContext ctx) =>
            {
                var email = Api.Email(ctx);
                lock (state)
                {
                    var old = state.SessionOf(email, Api.SessionHeader(ctx), create: false);
                    if (old == null)
                    {
                        return Api.Fail(404, "SESSION_NOT_FOUND");
                    }
                    var s = new InterviewSession(Api.NewId("sess_"), email, old.IsDemo, old.ExpiresAt);
                    s.DocumentTypes.AddRange(old.DocumentTypes);
                    state.Sessions.Remove(old.Id);
                    state.Sessions[s.Id] = s;
                    return Api.Ok(new { sessionId = s.Id, documentsPreserved = s.DocumentTypes.Count > 0, documentTypes = s.DocumentTypes });
                }
            });

            // Multipart: file, type, sessionId (else the X-Session-ID header), optional chunkIndex/totalChunks
            app.MapPost("/api/interview/context/upload", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType)
                {
                    return Api.Fail(400, "MULTIPART_FORM_REQUIRED");
                }
                var form = await ctx.Request.ReadFormAsync();
                var file = form.Files.GetFile("file");
                if (file == null)
                {
                    return Api.Fail(400, "FILE_REQUIRED");
                }
                var type = form.Field("type") ?? "document";
                var sessionId = form.Field("sessionId") ?? Api.SessionHeader(ctx);
                if (sessionId == null)
                {
                    return Api.Fail(400, "SESSION_ID_REQUIRED");
                }
                lock (state)
                {
                    var s = state.SessionOf(Api.Email(ctx), sessionId, create: true);
                    if (s == null)
                    {
                        return Api.Fail(403, "SESSION_NOT_YOURS");
                    }
                    if (!s.DocumentTypes.Contains(type))
                    {
                        s.DocumentTypes.Add(type);
                    }
                }
                return Api.Ok(new
                {
                    sessionId, type, fileName = file.FileName, size = file.Length,
                    chunkIndex = int.TryParse(form.Field("chunkIndex"), out var i) ? i : (int?)null,
                    totalChunks = int.TryParse(form.Field("totalChunks"), out var n) ? n : (int?)null,
                });
            });

            // JSON: vector, content, document_type, chunk_index, total_chunks, embedding_dimension, model, document_name
            app.MapPost("/api/interview/embedding/upload", async (HttpContext ctx) =>
            {
                var body = await Api.ReadJson(ctx.Request);
                var vector = body.Prop("vector");
                if (vector.ValueKind != JsonValueKind.Array)
                {
                    return Api.Fail(400, "VECTOR_REQUIRED");
                }
                var dimension = int.TryParse(body.Str("embedding_dimension"), out var d) ? d : -1;
                if (vector.GetArrayLength() != dimension)
                {
                    return Api.Fail(400, "EMBEDDING_DIMENSION_MISMATCH");
                }
                var type = body.Str("document_type") ?? "document";
                lock (state)
                {
                    // Embeddings count as the session's documents too when the request names a session
                    var s = state.SessionOf(Api.Email(ctx), Api.SessionHeader(ctx), create: true);
                    if (s != null && !s.DocumentTypes.Contains(type))
                    {
                        s.DocumentTypes.Add(type);
                    }
                }
                return Api.Ok(new { stored = true, documentType = type, chunkIndex = body.Str("chunk_index"), dimension });
            });
        }

        /// <summary>
        /// The answer endpoints: what-to-say, direct clarification, resolving a clarification and the streamed question answer
        /// </summary>
        private static void MapAnswers(WebApplication app, ServerState state)
        {
            // JSON, or multipart with "image" files; streams metadata, chunk and done events (or a clarification)
            app.MapPost("/api/what-to-say", async (HttpContext ctx) =>
            {
                var clock = Stopwatch.StartNew();
                Func<string, string?> field;
                List<(string Role, string Content)> history;
                IReadOnlyList<IFormFile> images = Array.Empty<IFormFile>();
                if (ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    field = form.Field;
                    history = Api.History(form.Field("conversationHistory"));
                    images = form.Files.GetFiles("image");
                }
                else
                {
                    var body = await Api.ReadJson(ctx.Request);
                    if (body.ValueKind != JsonValueKind.Object)
                    {
                        return Api.Fail(400, "INVALID_JSON");
                    }
                    field = name => body.Str(name);
                    history = Api.History(body.Prop("conversationHistory"));
                }

                var position = field("position");
                var company = field("company");
                if (position == null)
                {
                    return Api.Fail(400, "POSITION_REQUIRED");
                }
                if (company == null)
                {
                    return Api.Fail(400, "COMPANY_REQUIRED");
                }
                if (history.Count == 0 && images.Count == 0)
                {
                    return Api.Fail(400, "CONVERSATION_OR_IMAGE_REQUIRED");
                }

                // The question the client names (the answer after a clarification) wins over the last conversation line
                var detected = field("questionToBeAnswered") ?? Api.NullIfEmpty(history.LastOrDefault().Content) ?? "the question in the screenshot";
                var questionType = field("questionType") ?? Classify(detected);
                var questionId = field("questionId") ?? field("clarificationId") ?? Api.NewId("q_");
                string? imageHash = null;
                if (images.Count > 0)
                {
                    await using var image = images[0].OpenReadStream();
                    imageHash = Convert.ToHexString(await SHA256.HashDataAsync(image)).ToLowerInvariant();
                }
                bool hadRag;
                lock (state)
                {
                    var session = state.SessionOf(Api.Email(ctx), field("sessionId") ?? Api.SessionHeader(ctx), create: false);
                    hadRag = session is { DocumentTypes.Count: > 0 };
                    state.Questions[questionId] = detected;
                }

                Api.StartEvents(ctx.Response);
                if (Api.IsTrue(field("needsClarification")))
                {
                    var list = ClarifyingQuestions(detected, field("programming_language"), company);
                    await Api.Event(ctx.Response, new
                    {
                        type = "metadata", clarify = true, clarifyList = list, clarifyCount = list.Count, questionId,
                        questionToBeAnswered = detected, detectedQuestion = detected, clarifyType = questionType,
                    });
                }
                else
                {
                    await Api.Event(ctx.Response, new { type = "metadata", detectedQuestion = detected, questionType });
                    var suggestion = Suggestion(detected, position, company, field("industry"), hadRag);
                    foreach (var piece in Api.Pieces(suggestion))
                    {
                        await Api.Event(ctx.Response, new { type = "chunk", content = piece });
                    }
                }
                await Api.Event(ctx.Response, new
                {
                    type = "done", skipped = false, hadImage = images.Count > 0, hadRAGContext = hadRag, questionId,
                    detectedQuestion = detected, imageHash, responseTime = (int)clock.ElapsedMilliseconds,
                });
                return Results.Empty;
            });

            // Multipart: sessionId, programming_language, questionLanguage, conversationHistory (JSON) and/or image
            app.MapPost("/api/direct-clarify", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType)
                {
                    return Api.Fail(400, "MULTIPART_FORM_REQUIRED");
                }
                var form = await ctx.Request.ReadFormAsync();
                var history = Api.History(form.Field("conversationHistory"));
                if (history.Count == 0 && form.Files.GetFile("image") == null)
                {
                    return Api.Fail(400, "CONVERSATION_OR_IMAGE_REQUIRED");
                }

                int remaining;
                lock (state)
                {
                    var token = Api.Token(ctx);
                    remaining = state.ClarifyRemaining.GetValueOrDefault(token, ServerState.DirectClarifyQuota);
                    if (remaining <= 0)
                    {
                        return Api.Fail(429, "RATE_LIMIT_EXCEEDED");
                    }
                    state.ClarifyRemaining[token] = --remaining;
                }
                var question = Api.NullIfEmpty(history.LastOrDefault().Content) ?? "the question in the screenshot";
                return Api.Ok(new { questions = ClarifyingQuestions(question, form.Field("programming_language"), null), remainingRequests = remaining });
            });

            // {sessionId, answers: [{questionId, answer}], stream, conversationHistory, isCancelled}
            app.MapPost("/api/interview/resolve-clarification", async (HttpContext ctx) =>
            {
                var body = await Api.ReadJson(ctx.Request);
                if (body.Str("sessionId") == null)
                {
                    return Api.Fail(400, "SESSION_ID_REQUIRED");
                }
                var answers = body.Prop("answers").ValueKind == JsonValueKind.Array
                    ? body.Prop("answers").EnumerateArray().Select(a => (Id: a.Str("questionId"), Text: a.Str("answer"))).ToList()
                    : new();
                string? original = null;
                lock (state)
                {
                    foreach (var a in answers)
                    {
                        if (a.Id != null && state.Questions.TryGetValue(a.Id, out original))
                        {
                            break;
                        }
                    }
                }
                original ??= Api.NullIfEmpty(Api.History(body.Prop("conversationHistory")).LastOrDefault().Content) ?? "the interviewer's question";

                var given = answers.Select(a => a.Text).OfType<string>().ToList();
                var answer = Api.IsTrue(body.Str("isCancelled")) || given.Count == 0
                    ? $"Answering \"{original}\" as asked: give a direct answer, one concrete example, and a one-line summary."
                    : $"Answering \"{original}\" with your clarifications ({string.Join("; ", given)}): give a direct answer that fits them, one concrete example, and a one-line summary.";

                if (!Api.IsTrue(body.Str("stream")))
                {
                    return Api.Ok(new { success = true, answer, originalQuestion = original });
                }

                Api.StartEvents(ctx.Response);
                foreach (var piece in Api.Pieces(answer))
                {
                    await Api.Event(ctx.Response, new { chunk = piece });
                }
                await Api.Event(ctx.Response, new { done = true, fullResponse = answer, originalQuestion = original });
                return Results.Empty;
            });

            // {question, questionType, useStar, programmingLanguage, context, stream}: streams {chunk, done: false} events and
            // ends with a flat {done: true, ...details} event; a question too short to answer gets a status event and the
            // clarifying questions as {text} pieces instead, and the stream ends there
            app.MapPost("/api/interview/question", async (HttpContext ctx) =>
            {
                var body = await Api.ReadJson(ctx.Request);
                var question = body.Str("question");
                if (question == null)
                {
                    return Api.Fail(400, "QUESTION_REQUIRED");
                }
                var questionType = body.Str("questionType") ?? Classify(question);
                var language = body.Str("programmingLanguage");
                var answer = Api.IsTrue(body.Str("useStar"))
                    ? $"Stand-in STAR answer to \"{question}\": Situation: set the scene in one sentence. Task: say what you had to achieve. Action: describe the steps you took. Result: give the outcome, with a number if you can."
                    : $"Stand-in answer to \"{question}\": start with a direct answer, then one concrete example, then a one-line summary.";
                if (language != null)
                {
                    answer += $" Show any code in {language}.";
                }

                if (body.Prop("stream").ValueKind == JsonValueKind.False)
                {
                    return Api.Ok(new { question, answer, detectedQuestion = question, questionType, requiresClarification = false });
                }

                var sessionId = Api.SessionHeader(ctx);
                bool needsRag;
                lock (state)
                {
                    needsRag = state.SessionOf(Api.Email(ctx), sessionId, create: false) is { DocumentTypes.Count: > 0 };
                }

                Api.StartEvents(ctx.Response);
                if (question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < MinQuestionWords)
                {
                    await Api.Event(ctx.Response, new
                    {
                        status = "generating_clarifying_questions", sessionId, detectedQuestion = question, questionType, questionLanguage = language,
                    });
                    var clarifyingQuestions = ClarifyingQuestions(question, language, null)
                        .Select(text => new { id = Api.NewId("cq_"), question = text, type = "text", options = Array.Empty<string>() })
                        .ToList();
                    lock (state)
                    {
                        // resolve-clarification finds the question through the ids of its clarifying questions
                        clarifyingQuestions.ForEach(q => state.Questions[q.id] = question);
                    }
                    foreach (var piece in Api.Pieces(JsonSerializer.Serialize(new { clarifyingQuestions }, Api.Json)))
                    {
                        await Api.Event(ctx.Response, new { text = piece });
                    }
                    return Results.Empty;
                }

                foreach (var piece in Api.Pieces(answer))
                {
                    await Api.Event(ctx.Response, new { chunk = piece, done = false });
                }
                await Api.Event(ctx.Response, new
                {
                    done = true, requestId = Api.NewId("req_"), question, detectedQuestion = question, questionType,
                    questionLanguage = language, sessionId, needsRAG = needsRag, requiresClarification = false,
                });
                return Results.Empty;
            });
        }

        /// <summary>
        /// A rough question type from keywords
        /// </summary>
        private static string Classify(string question)
        {
            var q = question.ToLowerInvariant();
            if (new[] { "code", "function", "algorithm", "implement", "array", "complexity", "sql" }.Any(q.Contains))
            {
                return "coding";
            }
            if (new[] { "design a", "architecture", "scale" }.Any(q.Contains))
            {
                return "system_design";
            }
            if (new[] { "tell me about a time", "describe a situation", "give an example" }.Any(q.Contains))
            {
                return "behavioral";
            }
            return "general";
        }

        /// <summary>
        /// Three clarifying questions about the given question
        /// </summary>
        private static List<string> ClarifyingQuestions(string question, string? language, string? company)
        {
            var topic = question.Length > 80 ? question[..77] + "..." : question;
            return new()
            {
                $"What constraints or scale should the answer to \"{topic}\" assume?",
                language != null
                    ? $"Should the answer to \"{topic}\" be written in {language}?"
                    : $"Is a particular language or technology expected for \"{topic}\"?",
                company != null
                    ? $"Should the answer to \"{topic}\" draw on your past work or on how you would approach it at {company}?"
                    : $"Do you want a short answer to \"{topic}\" or a detailed walkthrough?",
            };
        }

        /// <summary>
        /// The suggestion for what-to-say, built from the question, position and company
        /// </summary>
        private static string Suggestion(string question, string position, string company, string? industry, bool hadRag)
        {
            return $"For the {position} role at {company}{(industry != null ? $" in {industry}" : "")}, answer \"{question}\" directly first, " +
                $"then give one concrete example from your own work{(hadRag ? " (take it from your uploaded documents)" : "")}, " +
                $"and close by saying why it matters to {company}.";
        }
    }
}
