/*
 * Sends one interview or sales-call "what to say" request to the backend and turns the streamed
 * reply into callbacks and a final result. GetWhatToSayAsync first authenticates and validates its
 * inputs. It then posts either a multipart form, when screenshots are present, or a JSON body. It
 * reads the response as Server-Sent Events, one "data: " line at a time, and dispatches on each
 * event's type. Streamed text, clarification questions and completion details go to the caller's
 * callbacks as they arrive, and are also gathered into the returned WhatToSayResponse.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using BraroRix.Models;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Linq;
using System.IO;


namespace BraroRix.Services
{
    public partial class ProxyClient
    {
    #pragma warning disable CS8622
        /// <summary>
        /// Get "What to say" suggestion for job interviews and sales calls with conversation context
        /// </summary>
        /// <param name="conversationHistory">Conversation history (required, can be empty)</param>
        /// <param name="screenshots">Screenshot bytes (optional)</param>
        /// <param name="position">Job position or role</param>
        /// <param name="company">Company name</param>
        /// <param name="sessionId">Session ID (optional)</param>
        /// <param name="industry">Target company's industry or sector (optional)</param>
        /// <param name="currentTopic">Current discussion topic (optional)</param>
        /// <param name="auto">Automatically detect questions in the most recent input and answer only those questions (optional, default: false)</param>
        /// <param name="clearImageContext">Clear all image hashes and analysis from the session (optional, default: false)</param>
        /// <param name="needsClarification">Request clarification if unclear (optional, default: false)</param>
        /// <param name="autoClarification">Auto-detect if clarification is needed during streaming (optional, default: false)</param>
        /// <param name="clarificationId">Clarification ID (optional)</param>
        /// <param name="finalize">If true, uses latest conversation, regenerates answer after clarification (optional, default: false)</param>
        /// <param name="onChunk">Called with each streamed piece of the suggestion</param>
        /// <param name="onClarify">Called with clarification questions, clarification ID, question and question type</param>
        /// <param name="onQuestionChunk">Called with question index, accumulated question text and completion flag</param>
        /// <param name="onComplete">Called when the stream reports it is done</param>
        /// <param name="onMetadata">Called with detected question and question type from metadata</param>
        /// <param name="onError">Called with error messages</param>
        /// <returns>What to say response or error</returns>
        public async Task<ApiResponse<WhatToSayResponse>> GetWhatToSayAsync(
            List<ConversationMessage>? conversationHistory = null, 
            List<byte[]>? screenshots = null, 
            string? position = null, 
            string? company = null, 
            string? sessionId = null,
            string? industry = null,
            string? currentTopic = null,
            bool auto = false,
            bool clearImageContext = false,
            bool needsClarification = false,
            bool autoClarification = false,
            string? clarificationId = null,
            bool finalize = false,
            string? questionToBeAnswered = null,
            string? questionType = null,
    #pragma warning disable CS8622
            string? programmingLanguage = null,
            string? questionId = null,
            string? imageHash = null,
            string? imageId = null,
            Action<string>? onChunk = null,
            Action<List<string>, string?, string?, string?>? onClarify = null,
            Action<int, string, bool>? onQuestionChunk = null,
            Action<bool, bool, int, string?, bool, string?>? onComplete = null,
            Action<string?, string?>? onMetadata = null,
            Action<string>? onError = null)
        {
            // Every failure below, including authentication, network errors and stream reading,
            // ends in the outer catch and becomes a failed ApiResponse. No exception escapes to
            // the caller.
            try
            {
                // Authentication runs before validation, so a call with invalid arguments still
                // triggers the authentication step first.
                await EnsureAuthenticatedAsync();
                
                // Validation
                // Conversation history is required, but can be empty
                if (conversationHistory == null)
                {
                    // A null history is treated as an empty one, so later code can use Count and
                    // Select without null checks.
                    conversationHistory = new List<ConversationMessage>();
                }
                
                // Either conversation history OR screenshots must be provided
                if ((conversationHistory.Count == 0) && (screenshots == null || screenshots.Count == 0))
                {
                    // For example, an empty history with one screenshot passes this check, while
                    // an empty history with null or empty screenshots is rejected here before any
                    // request is sent.
                    return new ApiResponse<WhatToSayResponse>
                    {
                        Success = false,
                        Error = "Either conversation history or screenshots must be provided"
                    };
                }
                
                // Position and company are mandatory whichever body format is used, and an empty
                // string is rejected the same way as null.
                if (string.IsNullOrEmpty(position))
                {
                    return new ApiResponse<WhatToSayResponse>
                    {
                        Success = false,
                        Error = "Position is required"
                    };
                }
                
                // Validation failures return without calling onError and without a StatusCode,
                // unlike HTTP and stream errors.
                if (string.IsNullOrEmpty(company))
                {
                    return new ApiResponse<WhatToSayResponse>
                    {
                        Success = false,
                        Error = "Company is required"
                    };
                }

                // The path is appended directly to _baseUrl, so the base URL is expected to have
                // no trailing slash.
                var endpoint = "/api/what-to-say";

                // Prepare the request data
                HttpContent content;
                
                // The body format depends only on whether screenshots exist. With any image the
                // request is multipart, otherwise it is JSON. Both branches carry the same field
                // names.
                if (screenshots != null && screenshots.Count > 0)
                {
                    // Use multipart/form-data when screenshots are present
                    var multipartContent = new MultipartFormDataContent();
                    
                    // Add conversation history as JSON string
                    var conversationHistoryTuples = conversationHistory.Select(m => (m.Role, m.Content)).ToList();
                    // The history is sent as a list of (Role, Content) value tuples. Newtonsoft
                    // serializes these by their fields, so each entry becomes an object with Item1
                    // and Item2 rather than Role and Content.
                    var conversationHistoryJson = JsonConvert.SerializeObject(conversationHistoryTuples);
                    // In multipart mode every non-file value is a text part, so the history
                    // travels as a JSON string inside a form field.
                    multipartContent.Add(new StringContent(conversationHistoryJson), "conversationHistory");
                    // Position and company are known to be non-empty here because of the earlier
                    // checks.
                    multipartContent.Add(new StringContent(position), "position");
                    multipartContent.Add(new StringContent(company), "company");
                    // Optional text fields are only added when non-empty, so the server sees them
                    // as absent rather than as empty strings.
                    if (!string.IsNullOrEmpty(sessionId))
                        multipartContent.Add(new StringContent(sessionId), "sessionId");
                    if (!string.IsNullOrEmpty(industry))
                        multipartContent.Add(new StringContent(industry), "industry");
                    if (!string.IsNullOrEmpty(currentTopic))
                        multipartContent.Add(new StringContent(currentTopic), "currentTopic");
                    // Booleans are lowercased because bool.ToString yields "True" or "False". This
                    // way the form sends "true" or "false", matching the JSON branch's literals.
                    multipartContent.Add(new StringContent(auto.ToString().ToLower()), "auto");
                    multipartContent.Add(new StringContent(needsClarification.ToString().ToLower()), "needsClarification");
                    multipartContent.Add(new StringContent(autoClarification.ToString().ToLower()), "autoClarification");
                    
                    // Prefer questionId if provided, otherwise use clarificationId
                    if (!string.IsNullOrEmpty(questionId))
                        multipartContent.Add(new StringContent(questionId), "questionId");
                    else if (!string.IsNullOrEmpty(clarificationId))
                        multipartContent.Add(new StringContent(clarificationId), "clarificationId");
                        
                    // Finalize is always sent, unlike the optional identifiers above, so the
                    // server always receives an explicit true or false.
                    multipartContent.Add(new StringContent(finalize.ToString().ToLower()), "finalize");
                    
                    // Add questionToBeAnswered if provided
                    if (!string.IsNullOrEmpty(questionToBeAnswered))
                        multipartContent.Add(new StringContent(questionToBeAnswered), "questionToBeAnswered");

                    // Add questionType if provided
                    if (!string.IsNullOrEmpty(questionType))
                        multipartContent.Add(new StringContent(questionType), "questionType");
                        
                    // Add programming_language if provided for coding questions
                    if (!string.IsNullOrEmpty(programmingLanguage))
                        multipartContent.Add(new StringContent(programmingLanguage), "programming_language");
                    
                    // Add screenshots if provided
                    for (int i = 0; i < screenshots.Count; i++)
                    {
                        // Each screenshot's bytes become their own file part.
                        var byteContent = new ByteArrayContent(screenshots[i]);
                        // Every part is labelled image/jpeg whatever the bytes actually contain.
                        byteContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                        // All screenshots share the form field name "image" and differ only by
                        // file name. Two screenshots, for example, are sent as screenshot_0.jpg
                        // and screenshot_1.jpg.
                        multipartContent.Add(byteContent, "image", $"screenshot_{i}.jpg");
                    }

                    // Add image identifiers if provided (prefer imageId over imageHash)
                    if (!string.IsNullOrEmpty(imageId))
                        multipartContent.Add(new StringContent(imageId), "imageId");
                    else if (!string.IsNullOrEmpty(imageHash))
                        multipartContent.Add(new StringContent(imageHash), "imageHash");
                    
                    // Add clearImageContext flag (always send it so server knows if client wants to clear)
                    multipartContent.Add(new StringContent(clearImageContext.ToString().ToLower()), "clearImageContext");

                    
                    // The multipart content is handed to the request and is not disposed here.
                    content = multipartContent;
                }
                else
                {
                    // Use JSON when no screenshots are present
                    var requestData = new Dictionary<string, object>
                    {
                        ["conversationHistory"] = conversationHistory.Select(m => (m.Role, m.Content)).ToList(),
                        ["position"] = position,
                        ["company"] = company,
                        ["auto"] = auto,
                        ["clearImageContext"] = clearImageContext,
                        ["needsClarification"] = needsClarification,
                        ["autoClarification"] = autoClarification,
                        ["finalize"] = finalize
                    };

                    // Optional values are added only when present, mirroring the multipart branch,
                    // so the JSON object has no null-valued keys for them.
                    if (!string.IsNullOrEmpty(sessionId))
                        requestData["sessionId"] = sessionId;
                    if (!string.IsNullOrEmpty(industry))
                        requestData["industry"] = industry;
                    if (!string.IsNullOrEmpty(currentTopic))
                        requestData["currentTopic"] = currentTopic;
                    if (!string.IsNullOrEmpty(questionToBeAnswered))
                        requestData["questionToBeAnswered"] = questionToBeAnswered;
                    if (!string.IsNullOrEmpty(questionType))
                        requestData["questionType"] = questionType;
                    if (!string.IsNullOrEmpty(programmingLanguage))
                        requestData["programming_language"] = programmingLanguage;
                    // Prefer questionId if provided, otherwise use clarificationId
                    if (!string.IsNullOrEmpty(questionId))
                        requestData["questionId"] = questionId;
                    else if (!string.IsNullOrEmpty(clarificationId))
                        requestData["clarificationId"] = clarificationId;
                    // Add image identifiers if provided (prefer imageId over imageHash)
                    if (!string.IsNullOrEmpty(imageId))
                        requestData["imageId"] = imageId;
                    else if (!string.IsNullOrEmpty(imageHash))
                        requestData["imageHash"] = imageHash;

                    // Indented formatting only adds whitespace. The server receives the same
                    // values as with compact JSON.
                    var json = JsonConvert.SerializeObject(requestData, Newtonsoft.Json.Formatting.Indented);
                    // The content type is set explicitly to UTF-8 JSON so the server parses the
                    // body as an object rather than as form data.
                    content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // A new request message is built on every call, so headers set on it do not leak
                // into the shared _httpClient.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}{endpoint}")
                {
                    Content = content
                };

                // The bearer header is attached only when a token exists. Without one the request
                // is still sent, unauthenticated.
                if (!string.IsNullOrEmpty(_authToken))
                {
                    // The token is set per request rather than on the client's default headers.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                }

                // Only the message count is logged, not the conversation content.
                LogMessage($"[What To Say Stream] Starting - Conversation length: {conversationHistory.Count} messages");
                // ResponseHeadersRead makes SendAsync return once headers arrive, so the body can
                // be read while the server is still streaming. Without it the whole body would be
                // buffered first and no callback would fire until the end.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                
                // A non-success status means no event stream is parsed. The whole body is read as
                // text instead.
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read completely and is reported both through onError and
                    // in the returned result.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The same status and body text go to the log, to onError and to the result's
                    // Error, so all three match.
                    LogMessage($"[What To Say Stream] HTTP error: {response.StatusCode} - {errorContent}");
                    onError?.Invoke($"HTTP {response.StatusCode}: {errorContent}");
                    // RawContent keeps the unparsed body for callers that want to inspect the
                    // server's error payload.
                    return new ApiResponse<WhatToSayResponse>
                    {
                        Success = false,
                        Error = $"HTTP {response.StatusCode}: {errorContent}",
                        StatusCode = response.StatusCode,
                        RawContent = errorContent
                    };
                }
                
                // Parse the streaming response
                string suggestion = "";
                // These locals collect values from the events as they arrive. If no "done" event
                // comes, they keep these defaults in the returned result.
                bool skipped = false;
                // Skip reason and message come only from the "done" event.
                string? skipReason = null;
                string? skipMessage = null;
                // This and the other "done" fields below are overwritten only when a "done" event
                // arrives.
                bool hadRAGContext = false;
                // The response time is stored as a whole number.
                int responseTime = 0;
                // The image hash and id returned here come from the server's "done" event, not
                // from the imageHash or imageId arguments.
                string? responseImageHash = null;
                // This stays null unless the "done" event carries an imageId.
                string? responseImageId = null;
                // This becomes true only if the "done" event reports an image.
                bool hadImage = false;
                // This becomes true from a clarify-flagged metadata event, a "clarify" event or a
                // clarify-flagged "done" event.
                bool clarify = false;
                // The list is either replaced whole by an event or grown in place by
                // question_chunk events.
                List<string>? clarifyList = null;
                // This is set from questionId when present, otherwise from clarificationId.
                string? responseClarificationId = null;
                // This can be overwritten by the "done" event even when clarification ids were set
                // earlier.
                string? responseQuestionId = null;
                // This is set from metadata and then overwritten unconditionally by the "done"
                // event.
                string? detectedQuestion = null;
                
                // Process the stream line by line
                using var stream = await response.Content.ReadAsStreamAsync();
                // The reader and stream are disposed on every exit path, including the early
                // return on an "error" event.
                using var reader = new StreamReader(stream);
                
                // Each line is handled on its own, so an event's JSON is expected to fit on a
                // single line.
                string? line;
                // Reading stops only when the server closes the stream. A "done" event does not
                // break the loop.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Blank lines separate Server-Sent Events and carry no data.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    // Lines without the "data: " prefix, such as event names or comments, are
                    // ignored.
                    if (line.StartsWith("data: "))
                    {
                        // Six characters are removed, the length of "data: " including its space.
                        var jsonData = line.Substring(6); // Remove "data: " prefix
                        // Any parse or cast failure for one line is swallowed, and reading carries
                        // on with the next line. A single malformed event therefore does not end
                        // the stream.
                        try
                        {
                            // Dynamic access lets each event type read its own fields. A missing
                            // field reads as null instead of throwing.
                            dynamic chunkData = JsonConvert.DeserializeObject<dynamic>(jsonData);
                            // A missing type gives null, which matches no case, so the event is
                            // silently skipped.
                            var chunkType = (string)chunkData.type;
                            
                            // Only the listed event types are acted on. Others are parsed and then
                            // ignored.
                            switch (chunkType)
                            {
                                // A metadata event either announces clarification questions or
                                // reports the detected question for a normal answer.
                                case "metadata":
                                    // The explicit null check comes before the comparison so an
                                    // absent flag selects the non-clarify path.
                                    if (chunkData.clarify != null && chunkData.clarify == true)
                                    {
                                        // The clarify flag is set here, before the clarification
                                        // questions themselves have been streamed.
                                        clarify = true;
                                        // With streamingQuestions the question texts arrive later
                                        // as question_chunk events, so only a count may be known
                                        // now.
                                        bool streamingQuestions = chunkData.streamingQuestions == true;
                                        // A missing clarifyCount counts as zero, which reserves no
                                        // slots.
                                        int clarifyCount = (int)(chunkData.clarifyCount ?? 0);

                                        // When the event carries an explicit list, that list is
                                        // used. It is replaced by placeholders only when it is
                                        // empty or null and streaming is announced with a positive
                                        // count.
                                        if (chunkData.clarifyList != null)
                                        {
                                            // The list from the event replaces any list collected
                                            // earlier.
                                            clarifyList = chunkData.clarifyList?.ToObject<List<string>>();
                                            // Questions will be streamed later; reserve an empty slot for each
                                            if (streamingQuestions && (clarifyList == null || clarifyList.Count == 0) && clarifyCount > 0)
                                            {
                                                // For example, streamingQuestions true, an empty
                                                // clarifyList and clarifyCount 3 give ["", "", ""],
                                                // ready for question_chunk text at indexes 0 to 2.
                                                clarifyList = new List<string>();
                                                // One empty placeholder is added per expected
                                                // question.
                                                for (int i = 0; i < clarifyCount; i++)
                                                {
                                                    // Each placeholder starts empty and is filled later
                                                    // by question_chunk events.
                                                    clarifyList.Add("");
                                                }
                                            }
                                        }
                                        else if (streamingQuestions)
                                        {
                                            // With no list at all but streaming announced,
                                            // placeholders are created the same way. A count of
                                            // zero leaves an empty list.
                                            clarifyList = new List<string>();
                                            // The number of placeholders equals clarifyCount,
                                            // which may be zero.
                                            for (int i = 0; i < clarifyCount; i++)
                                            {
                                                // Each empty slot is filled later by question_chunk
                                                // events.
                                                clarifyList.Add("");
                                            }
                                        }

                                        // Server uses questionId in place of clarificationId when present
                                        if (chunkData.questionId != null)
                                        {
                                            // When questionId is present, the same value fills
                                            // both the clarification id and the question id.
                                            responseClarificationId = (string)chunkData.questionId;
                                            // Both ids are kept equal so callers reading either
                                            // field get the same identifier.
                                            responseQuestionId = (string)chunkData.questionId;
                                        }
                                        else if (chunkData.clarificationId != null)
                                        {
                                            // The clarificationId is used only when no questionId
                                            // is present.
                                            responseClarificationId = (string)chunkData.clarificationId;
                                            // Here too both ids are set to the same value.
                                            responseQuestionId = (string)chunkData.clarificationId;
                                        }

                                        // A missing field casts to null, which the fallback on the
                                        // next lines handles.
                                        string? metadataQuestion = (string)chunkData.questionToBeAnswered;
                                        // The detected question serves as the fallback when
                                        // questionToBeAnswered is absent.
                                        string? metadataDetectedQuestion = (string)chunkData.detectedQuestion;
                                        // The explicit questionToBeAnswered wins. The detected
                                        // question is used only when the first is null or empty.
                                        var questionForClarify = !string.IsNullOrEmpty(metadataQuestion) ? metadataQuestion : metadataDetectedQuestion;
                                        // The clarification type is passed to onClarify as the
                                        // last argument.
                                        string? metadataClarifyType = (string)chunkData.clarifyType;

                                        // onClarify fires only when there is a list or questions
                                        // are about to stream. A clarify flag alone with neither
                                        // present produces no callback here.
                                        if (streamingQuestions || clarifyList != null)
                                        {
                                            // The list passed is the same instance that
                                            // question_chunk events later append to.
                                            onClarify?.Invoke(clarifyList, responseClarificationId, questionForClarify, metadataClarifyType);
                                        }
                                    }
                                    else
                                    {
                                        // Without the clarify flag, metadata only reports what
                                        // question the server detected and its type.
                                        string? metadataDetected = (string)chunkData.detectedQuestion;
                                        // The question type is forwarded to onMetadata but is not
                                        // stored in the result.
                                        string? metadataQuestionType = (string)chunkData.questionType;
                                        // The callback and the stored detected question are
                                        // updated only if at least one of the two values is
                                        // non-empty.
                                        if (!string.IsNullOrEmpty(metadataDetected) || !string.IsNullOrEmpty(metadataQuestionType))
                                        {
                                            // This value can still be replaced by the "done"
                                            // event.
                                            detectedQuestion = metadataDetected;
                                            // The question type is forwarded to onMetadata but is
                                            // not kept in the returned result.
                                            onMetadata?.Invoke(metadataDetected, metadataQuestionType);
                                        }
                                    }
                                    // After this break the loop moves on to the next line.
                                    break;
                                    
                                // A question_chunk event carries text for one clarification
                                // question, identified by its index.
                                case "question_chunk":
                                    // A missing index counts as 0, so such text goes to the first
                                    // question.
                                    var questionIndex = chunkData.questionIndex != null ? (int)chunkData.questionIndex : 0;
                                    // The indexer is used because char is a C# keyword and cannot
                                    // be written as a member name. A missing value becomes an
                                    // empty string.
                                    var chunkContent = (string)(chunkData["char"]?.ToString() ?? "");
                                    // A missing isComplete counts as false.
                                    var isComplete = chunkData.isComplete != null ? (bool)chunkData.isComplete : false;
                                    
                                    // The list grows to fit an index beyond its end. For example,
                                    // with two entries and index 3, two empty strings are added to
                                    // make four.
                                    if (clarifyList != null && questionIndex >= clarifyList.Count)
                                    {
                                        // Empty strings are appended until the list has
                                        // questionIndex + 1 entries.
                                        while (clarifyList.Count <= questionIndex)
                                        {
                                            // The new slots start empty and hold nothing until
                                            // their own chunks arrive.
                                            clarifyList.Add("");
                                        }
                                    }
                                    // Chunks are dropped when no clarify list exists yet or when
                                    // the index is negative.
                                    if (clarifyList != null && questionIndex >= 0 && questionIndex < clarifyList.Count)
                                    {
                                        // Text is appended only when the chunk is not marked
                                        // complete. A complete chunk's own char is not added.
                                        if (!isComplete && !string.IsNullOrEmpty(chunkContent))
                                        {
                                            // Text accumulates in the list in place.
                                            clarifyList[questionIndex] += chunkContent;
                                            // The callback receives the whole text gathered so far
                                            // for that question, not just the new piece.
                                            onQuestionChunk?.Invoke(questionIndex, clarifyList[questionIndex], false);  // isComplete = false - more chunks coming
                                        }
                                        else if (isComplete)
                                        {
                                            // Final chunk for this question
                                            onQuestionChunk?.Invoke(questionIndex, clarifyList[questionIndex], true);  // isComplete = true - question done
                                        }
                                    }
                                    break;
                                    
                                // An error event ends the call at once. Any suggestion text
                                // already streamed is discarded from the result, though onChunk
                                // has already delivered it.
                                case "error":
                                    // The error text is read from the event's error field.
                                    var error = (string)chunkData.error;
                                    // The same text goes to onError and into the returned Error.
                                    onError?.Invoke(error);
                                    // The HTTP status here is still the successful one, since the
                                    // failure was reported inside the stream.
                                    return new ApiResponse<WhatToSayResponse> { Success = false, Error = error, StatusCode = response.StatusCode };

                                // A chunk event is one piece of the suggested answer.
                                case "chunk":
                                    // The piece is read from the event's content field.
                                    var newContent = (string)chunkData.content;
                                    // Pieces are concatenated in arrival order to form the final
                                    // Suggestion.
                                    suggestion += newContent;
                                    // Each piece is forwarded as it arrives, while the full text
                                    // is kept for the result.
                                    onChunk?.Invoke(newContent);
                                    break;
                                    
                                // This event type sets the clarification state directly, without
                                // the questionId preference used by metadata and "done".
                                case "clarify":  // Keep for backward compatibility
                                    // The clarify flag and list are set directly from the event.
                                    clarify = true;
                                    // The event's list replaces any list built earlier, including
                                    // placeholders being filled by question_chunk events.
                                    clarifyList = chunkData.clarifyList?.ToObject<List<string>>();
                                    // This id is taken from clarificationId only, and can be null.
                                    responseClarificationId = (string)chunkData.clarificationId;
                                    
                                    // Prefer questionToBeAnswered, fall back to detectedQuestion
                                    string? clarifyEventQuestion = (string)chunkData.questionToBeAnswered;
                                    // The detected question is the fallback when
                                    // questionToBeAnswered is absent.
                                    string? clarifyEventDetectedQuestion = (string)chunkData.detectedQuestion;
                                    // As with metadata, questionToBeAnswered wins and the detected
                                    // question is the fallback.
                                    var extractedQuestionToBeAnswered = !string.IsNullOrEmpty(clarifyEventQuestion) ? clarifyEventQuestion : clarifyEventDetectedQuestion;
                                    // The clarification type is passed through to onClarify.
                                    var extractedQuestionType = (string)chunkData.clarifyType;
                                    
                                    // Invoke clarify callback with actual list (streaming questions will update via onQuestionChunk)
                                    onClarify?.Invoke(clarifyList, responseClarificationId, extractedQuestionToBeAnswered, extractedQuestionType);
                                    // Unlike metadata and "done", onClarify is called here even
                                    // when the list is null.
                                    break;
                                    
                                // The done event carries the summary of the run and reports
                                // completion.
                                case "done":
                                    // Each optional field falls back to false, null or 0 when
                                    // absent.
                                    skipped = chunkData.skipped != null ? (bool)chunkData.skipped : false;
                                    // The skip reason is null when absent.
                                    skipReason = chunkData.skipReason != null ? (string)chunkData.skipReason : null;
                                    // The skip message is stored in the result but is not passed
                                    // to onComplete.
                                    skipMessage = chunkData.skipMessage != null ? (string)chunkData.skipMessage : null;
                                    // This records whether the server says it used its retrieval
                                    // context.
                                    hadRAGContext = chunkData.hadRAGContext != null ? (bool)chunkData.hadRAGContext : false;
                                    // A missing response time counts as 0.
                                    responseTime = chunkData.responseTime != null ? (int)chunkData.responseTime : 0;
                                    // The image hash stays null when the event lacks it.
                                    responseImageHash = chunkData.imageHash != null ? (string)chunkData.imageHash : null;
                                    // The image id stays null when the event lacks it.
                                    responseImageId = chunkData.imageId != null ? (string)chunkData.imageId : null;
                                    // A missing hadImage counts as false.
                                    hadImage = chunkData.hadImage != null ? (bool)chunkData.hadImage : false;
                                    // This is assigned even when absent, so a done event without
                                    // questionId clears an id set by metadata, unless the clarify
                                    // block below sets it again.
                                    responseQuestionId = (string)chunkData.questionId;
                                    // This also overwrites any detected question reported earlier
                                    // by metadata, with null if the field is missing.
                                    detectedQuestion = (string)chunkData.detectedQuestion;
                                    
                                    // A done event can itself request clarification. Its list, if
                                    // present, replaces the current one.
                                    if (chunkData.clarify != null && chunkData.clarify == true)
                                    {
                                        // The clarify flag and list are updated from the done
                                        // event.
                                        clarify = true;
                                        // The list is replaced only when the event includes one,
                                        // so placeholders filled by question_chunk events survive
                                        // otherwise.
                                        if (chunkData.clarifyList != null)
                                        {
                                            // The event's list replaces the one built up from
                                            // question_chunk events.
                                            clarifyList = chunkData.clarifyList.ToObject<List<string>>();
                                        }
                                        // Server uses questionId in place of clarificationId when present
                                        if (chunkData.questionId != null)
                                        {
                                            // As in metadata, questionId takes priority and fills
                                            // both ids.
                                            responseClarificationId = (string)chunkData.questionId;
                                            // Both ids are kept equal.
                                            responseQuestionId = (string)chunkData.questionId;
                                        }
                                        else if (chunkData.clarificationId != null)
                                        {
                                            // The clarificationId fills both ids only when
                                            // questionId is absent.
                                            responseClarificationId = (string)chunkData.clarificationId;
                                            // Here too both ids are set to the same value.
                                            responseQuestionId = (string)chunkData.clarificationId;
                                        }
                                        
                                        // Prefer questionToBeAnswered, fall back to detectedQuestion
                                        string? doneQuestion = (string)chunkData.questionToBeAnswered;
                                        // The detected question is the fallback when
                                        // questionToBeAnswered is absent.
                                        string? doneDetectedQuestion = (string)chunkData.detectedQuestion;
                                        // The explicit question wins and the detected question is
                                        // the fallback.
                                        var clarifyQuestionToBeAnswered = !string.IsNullOrEmpty(doneQuestion) ? doneQuestion : doneDetectedQuestion;
                                        // The clarification type is passed to onClarify.
                                        var clarifyQuestionType = (string)chunkData.clarifyType;
                                        
                                        // Here onClarify fires only for a non-empty list, unlike
                                        // the "clarify" event case.
                                        if (clarifyList != null && clarifyList.Count > 0)
                                        {
                                            // This can be a second onClarify call if metadata
                                            // already reported the clarification.
                                            onClarify?.Invoke(clarifyList, responseClarificationId, clarifyQuestionToBeAnswered, clarifyQuestionType);
                                        }
                                    }
                                    
                                    // The callback gets the image hash, or the image id when there
                                    // is no hash, in a single argument. The result keeps both
                                    // separately.
                                    onComplete?.Invoke(skipped, hadRAGContext, responseTime, responseImageHash ?? responseImageId, hadImage, skipReason);
                                    // Reading continues after this, so later lines can still
                                    // change the collected values.
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                
                // This log is written whenever the stream ends without an error event, even if no
                // "done" event arrived.
                LogMessage($"[What To Say Stream] Success - Suggestion: {suggestion.Length} chars, Skipped: {skipped}, SkipReason: {skipReason ?? "(none)"}, RAG Context: {hadRAGContext}, ImageHash: {responseImageHash ?? "(none)"}, ImageId: {responseImageId ?? "(none)"}, HadImage: {hadImage}, Clarification: {clarify}");
                
                // Success is reported once the stream closes normally. Missing "done" fields
                // simply keep their defaults.
                return new ApiResponse<WhatToSayResponse>
                {
                    Success = true,
                    Data = new WhatToSayResponse
                    {
                        Success = true,
                        Suggestion = suggestion,
                        Skipped = skipped,
                        SkipReason = skipReason,
                        SkipMessage = skipMessage,
                        HadRAGContext = hadRAGContext,
                        ImageHash = responseImageHash,
                        ImageId = responseImageId,
                        HadImage = hadImage,
                        Clarify = clarify,
                        ClarifyList = clarifyList,
                        ClarificationId = responseClarificationId,
                        QuestionId = responseQuestionId,
                        DetectedQuestion = detectedQuestion
                    },
                    StatusCode = response.StatusCode
                };
            }
            catch (Exception ex)
            {
                // The exception message alone is logged, without a stack trace.
                LogMessage($"[What To Say Stream] Exception: {ex.Message}");
                // Exceptions are reported through onError, like HTTP and stream errors, but the
                // result carries no StatusCode.
                onError?.Invoke(ex.Message);
                // The caller gets a failed result instead of the exception.
                return new ApiResponse<WhatToSayResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
    }
}
