/*
 * Posts a question to the interview-question endpoint with streaming requested, then reads the
 * reply line by line as server-sent "data: " events and builds one QuestionResponse from whichever
 * of several payload shapes arrives. Text pieces are appended to a single StringBuilder and pushed
 * out through OnChunkReceived as they come in. While the response is flagged as needing
 * clarification, the accumulated text is instead searched for clarifying-question JSON, and each
 * newly found question is raised through OnClarifyingQuestionReceived. A session-invalidated error
 * clears the shared auth token and session id and, on the UI dispatcher, replaces the open windows
 * with a sign-in page. After the stream ends, stored metadata is applied, a last
 * clarifying-question parse runs, the metadata and completion events fire, and the result is
 * returned wrapped in an ApiResponse, with failures reported as Success = false instead of thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraroRix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BraroRix.Services
{
    public partial class ProxyClient
    {
        /// <summary>
        /// Returns Success = true with the built QuestionResponse once the stream has been read,
        /// and Success = false on a non-success HTTP status, on an "error" field in an older-format
        /// event, or on any exception caught by the outer handler. Subscribers to the streaming
        /// events see partial results before this task completes. The response object is assembled
        /// in place as events arrive, so the order in which the server sends its events decides
        /// which values end up in the result.
        /// </summary>
        public async Task<ApiResponse<QuestionResponse>> GetStreamingQuestionResponseAsync(string question, bool useStar, object? context, string? programmingLanguage, string? questionType = null)
        {
            // Every exception not handled by an inner try lands in the outer catch, which turns it
            // into a failed ApiResponse, so callers never need their own try around this await.
            try
            {
                // The path is joined to _baseUrl by plain string concatenation, with no handling
                // of slashes between the two parts.
                var endpoint = "/api/interview/question";
                // Newtonsoft keeps the anonymous type's property names as written, so the JSON
                // keys are exactly question, questionType, useStar, programmingLanguage, context
                // and stream. Null values are written as JSON null by default. The context object
                // is serialized according to its runtime shape. The stream = true flag is what
                // asks the server for the event stream this method parses.
                var requestData = new { question, questionType, useStar, programmingLanguage, context, stream = true };
                
                var jsonContent = JsonConvert.SerializeObject(requestData);
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + endpoint)
                {
                    Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
                };

                // The Authorization header is set on this request only, and only when a token is
                // present. If there is no token, the request goes out without credentials and the
                // server's reply decides what happens next.
                if (!string.IsNullOrEmpty(_authToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                }
                
                // The session id travels in a custom header on this request, so the server can
                // match the call to the current login session.
                if (!string.IsNullOrEmpty(_sessionId))
                {
                    request.Headers.Add("X-Session-ID", _sessionId);
                }

                LogStreamingMessage($"[Streaming] Sending streaming request to {endpoint}");
                // ResponseHeadersRead makes SendAsync return as soon as the headers arrive, which
                // lets the body below be read while the server is still writing it. With the
                // default option, the whole body would be buffered first, and every chunk event
                // would fire only at the end.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                
                // Error replies are handled before any streaming starts; the body is read
                // completely, because it is expected to be a short JSON error object rather than a
                // stream.
                if (!response.IsSuccessStatusCode)
                {
                    // The raw error body is kept for the log, for the session check below, and for
                    // the returned error text.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    LogStreamingMessage($"[Streaming] HTTP Error {response.StatusCode}: {errorContent}");
                    
                    try
                    {
                        // The body is parsed dynamically so that code and message can be probed
                        // without a model class. Non-JSON bodies, or JSON with a shape that has no
                        // such members, throw here and fall through to the generic error return
                        // after the catch.
                        dynamic? errorObj = JsonConvert.DeserializeObject(errorContent);
                        if (errorObj?.code?.ToString() == "SESSION_INVALIDATED")
                        {
                            // The server's message is preferred; the fixed text is used only when
                            // the error JSON carries no message field.
                            var message = errorObj?.message?.ToString() ?? "You have been logged out because you logged in from another device.";
                            LogMessage($"Session invalidated during streaming - {message}");
                            // The token, the session id and the default session header are all
                            // dropped before returning, so later requests from this client do not
                            // carry the invalidated login.
                            ClearAuthToken();
                            _sessionId = null;
                            _httpClient.DefaultRequestHeaders.Remove("X-Session-ID");
                            
                            // Force return to sign-in page immediately - show sign-in page FIRST, then notification
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                            {
                                // This body runs later on the UI thread, queued by BeginInvoke, so
                                // the failure response below is usually already returned before
                                // any window changes. The whole block is a no-op if there is no
                                // current Application.
                                try
                                {
                                    LogMessage("Creating sign-in page...");
                                    // The sign-in page is created before the close pass, and the
                                    // loop skips it by reference, so it is the window left
                                    // standing once the others are closed.
                                    var welcomePage = new WelcomePage();
                                    
                                    // Close all existing windows
                                    var windowsToClose = System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().ToList();
                                    // The loop walks a ToList copy because closing a window
                                    // removes it from Application.Windows, which would break
                                    // enumeration of the live collection.
                                    foreach (var window in windowsToClose)
                                    {
                                        if (window != welcomePage)
                                        {
                                            window.Close();
                                        }
                                    }
                                    
                                    // Show the welcome page FIRST
                                    LogMessage("Showing sign-in page...");
                                    // Show, Activate and Focus in this order make the new page
                                    // visible and bring it to the foreground before the warning is
                                    // raised, so the notification appears over the sign-in page.
                                    welcomePage.Show();
                                    welcomePage.Activate();
                                    welcomePage.Focus();
                                    
                                    // Show notification AFTER the sign-in page is visible
                                    NotificationService.ShowWarning(message, "Session Invalidated");
                                }
                                catch (Exception ex)
                                {
                                    // If building or showing the page fails, the user still gets
                                    // an error notification carrying both the server message and
                                    // the local exception text.
                                    LogMessage($"Error handling session invalidation: {ex.Message}");
                                    LogMessage($"Stack trace: {ex.StackTrace}");
                                    // Fallback - just show notification
                                    NotificationService.ShowError($"Session invalidated: {message}\n\nError: {ex.Message}\n\nPlease restart the application.", "Session Error");
                                }
                            });
                            
                            // Only this path returns StatusCode and RawContent with the failure,
                            // so callers can tell a session invalidation apart from other HTTP
                            // errors.
                            return new ApiResponse<QuestionResponse> { Success = false, Error = message, StatusCode = response.StatusCode, RawContent = errorContent };
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // A body that cannot be probed is only logged, and control falls through
                        // to the generic HTTP error below.
                        LogMessage($"Error parsing session invalidation response: {parseEx.Message}");
                    }
                    
                    // The error text combines the status enum name with the raw body; for example,
                    // a 404 with body {"e":1} becomes "HTTP NotFound: {"e":1}". No StatusCode is
                    // set on this path.
                    return new ApiResponse<QuestionResponse> { Success = false, Error = $"HTTP {response.StatusCode}: {errorContent}" };
                }

                // fullResponse collects the answer text across all event formats, and
                // questionResponse is filled field by field as events arrive.
                // streamingParsedResponse holds a flat final payload until the loop ends, so its
                // metadata can be applied without overwriting the streamed text.
                var fullResponse = new StringBuilder();
                var questionResponse = new QuestionResponse();
                QuestionResponse? streamingParsedResponse = null;
                
                // The using blocks dispose the reader and stream on every exit, including the
                // early return for a stream error. StreamReader reads as UTF-8 unless the body
                // starts with a byte order mark.
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new StreamReader(stream))
                {
                    // Reading starts only after a success status, so every line processed from
                    // here on comes from the event stream itself.
                    LogStreamingMessage("[Streaming] Starting to read streaming response...");
                    
                    string? line;
                    // ReadLineAsync returns null at the end of the body; otherwise the loop ends
                    // through one of the break statements when a completion marker is seen.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        LogStreamingMessage($"[Streaming] Received line: {line}");
                        
                        // Only lines starting with "data: ", with exactly one space after the
                        // colon, are handled. Blank separator lines and any other event fields are
                        // skipped without a log entry beyond the one above.
                        if (line.StartsWith("data: "))
                        {
                            // Substring(6) strips the six-character prefix; for example, data:
                            // {"text":"Hi"} becomes {"text":"Hi"}.
                            var jsonData = line.Substring(6);
                            
                            // An empty payload ends the stream just as the literal [DONE] marker
                            // does, so nothing after it is read.
                            if (string.IsNullOrWhiteSpace(jsonData) || jsonData == "[DONE]")
                            {
                                LogStreamingMessage("[Streaming] Received end marker, breaking");
                                break;
                            }
                            
                            // This try wraps a single line, so a malformed event is logged in the
                            // catch at the bottom and reading continues with the next line,
                            // instead of the whole request failing.
                            try
                            {
                                // A payload that is not a JSON object throws here and is handled
                                // by the per-line catch. The checks below run in a fixed order:
                                // response with done, then chunk, then status, then done alone,
                                // then text, then the older typed format. A payload is handled
                                // only by the first branch whose keys match; for example, one with
                                // both text and done is treated as flat.
                                var jsonObj = JsonConvert.DeserializeObject<JObject>(jsonData);
                                LogStreamingMessage($"[Streaming] Parsed JSON, keys: [{string.Join(", ", jsonObj.Properties().Select(p => p.Name))}]");
                                
                                // Handle new response format: {"response": {...}, "done": true}
                                if (jsonObj["response"] != null && jsonObj["done"] != null)
                                {
                                    LogStreamingMessage("[Streaming] Detected new response format with wrapper");
                                    // In the wrapper format, a line whose done is false does
                                    // nothing at all: no text is taken from it, and the loop moves
                                    // on to the next line.
                                    var responseData = jsonObj["response"];
                                    var isDone = jsonObj["done"].Value<bool>();
                                    
                                    // Only the final wrapped event is read; its nested response
                                    // object carries the complete answer together with the
                                    // classification metadata.
                                    if (isDone)
                                    {
                                        LogStreamingMessage("[Streaming] Stream marked as complete");
                                        
                                        // Extract the actual response data
                                        var responseJson = responseData.ToString();
                                        LogStreamingMessage($"[Streaming] Raw response data: {responseJson}");
                                        
                                        try
                                        {
                                            // The preview is capped at 200 characters, and
                                            // Math.Min keeps Substring in range for shorter
                                            // payloads.
                                            LogStreamingMessage($"[Streaming] About to parse JSON: {responseJson.Substring(0, Math.Min(200, responseJson.Length))}...");
                                            // A parse failure of the nested object is logged only;
                                            // the break after this try still ends the stream, so
                                            // the result then holds just the text streamed
                                            // earlier.
                                            var parsedResponse = JsonConvert.DeserializeObject<QuestionResponse>(responseJson);
                                            if (parsedResponse != null)
                                            {
                                                LogStreamingMessage($"[Streaming] Parsed response - RequiresClarification: {parsedResponse.RequiresClarification}, ClarifyingQuestions: {parsedResponse.ClarifyingQuestions?.Count ?? 0}");
                                                LogStreamingMessage($"[Streaming] Parsed DetectedQuestion: '{parsedResponse.DetectedQuestion}'");
                                                
                                                // Store the metadata from the response
                                                questionResponse.RequestId = parsedResponse.RequestId;
                                                questionResponse.Question = parsedResponse.Question;
                                                // A null answer becomes an empty string, and it is
                                                // copied into fullResponse only when nothing has
                                                // been streamed yet, so text from earlier chunks
                                                // takes precedence over the wrapped answer.
                                                questionResponse.Answer = parsedResponse.Answer ?? "";
                                                if (fullResponse.Length == 0)
                                                    fullResponse.Append(questionResponse.Answer);
                                                questionResponse.DetectedQuestion = parsedResponse.DetectedQuestion;
                                                questionResponse.QuestionType = parsedResponse.QuestionType;
                                                questionResponse.QuestionLanguage = parsedResponse.QuestionLanguage;
                                                questionResponse.Reasoning = parsedResponse.Reasoning;
                                                questionResponse.ConfidenceLevel = parsedResponse.ConfidenceLevel;
                                                questionResponse.RequiresClarification = parsedResponse.RequiresClarification;
                                                questionResponse.ClarifyingQuestions = parsedResponse.ClarifyingQuestions;
                                                questionResponse.SessionId = parsedResponse.SessionId;
                                                questionResponse.NeedsRAG = parsedResponse.NeedsRAG;
                                                
                                                LogStreamingMessage($"[Streaming] DetectedQuestion set to: '{questionResponse.DetectedQuestion}'");
                                            }
                                            else
                                            {
                                                LogStreamingMessage("[Streaming] Failed to deserialize response - parsedResponse is null");
                                            }
                                        }
                                        catch (Exception parseEx)
                                        {
                                            LogStreamingMessage($"[Streaming] Error parsing response data: {parseEx.Message}");
                                        }
                                        
                                        // Reading stops after the final wrapper event whether or
                                        // not its contents could be parsed.
                                        break;
                                    }
                                }
                                // Handle chunk format: {"chunk": "...", "done": true/false}
                                else if (jsonObj["chunk"] != null)
                                {
                                    LogStreamingMessage($"[Streaming] **CHUNK FORMAT DETECTED** Processing chunk data");
                                    // In the chunk format, done is optional and treated as false
                                    // when missing, so only an explicit done: true ends reading
                                    // through this branch.
                                    var chunk = jsonObj["chunk"].ToString();
                                    var isDone = jsonObj["done"]?.Value<bool>() ?? false;
                                    
                                    LogStreamingMessage($"[Streaming] Chunk: '{chunk}', isDone: {isDone}");
                                    
                                    // Always process the chunk first (if not empty)
                                    if (!string.IsNullOrEmpty(chunk))
                                    {
                                        // Chunk text is always appended and forwarded to
                                        // subscribers, even when the response is in clarification
                                        // mode, unlike the text branch below.
                                        fullResponse.Append(chunk);
                                        LogStreamingMessage($"[Streaming] Received chunk: {chunk}");
                                        
                                        OnChunkReceived?.Invoke(chunk);
                                    }
                                    
                                    // Break AFTER processing chunk if done
                                    if (isDone)
                                    {
                                        // The chunk carried by the completing event is appended
                                        // and raised before the break, so the last piece of text
                                        // is not lost.
                                        LogStreamingMessage("[Streaming] Stream marked as complete by chunk format");
                                        break;
                                    }
                                }
                                // Handle status format: {"status": "generating_clarifying_questions"}
                                else if (jsonObj["status"] != null)
                                {
                                    // Statuses other than the one checked below are only logged
                                    // and change nothing.
                                    var status = jsonObj["status"].ToString();
                                    LogStreamingMessage($"[Streaming] Received status: {status}");
                                    
                                    // Check if we need clarifying questions
                                    if (status == "generating_clarifying_questions")
                                    {
                                        LogStreamingMessage($"[Streaming] *** FOUND generating_clarifying_questions STATUS ***");
                                        LogStreamingMessage($"[Streaming] BEFORE: RequiresClarification = {questionResponse.RequiresClarification}");
                                        // Resetting ClarifyingQuestions to an empty list makes its
                                        // Count equal to the number of questions raised so far,
                                        // and the text branch uses that count as its starting
                                        // index into the parsed array.
                                        questionResponse.RequiresClarification = true;
                                        questionResponse.ClarifyingQuestions = new List<ClarifyingQuestion>();
                                        LogStreamingMessage($"[Streaming] AFTER: RequiresClarification = {questionResponse.RequiresClarification}");
                                        
                                        // Extract metadata if present
                                        if (jsonObj["sessionId"] != null)
                                            questionResponse.SessionId = jsonObj["sessionId"].ToString();
                                        if (jsonObj["detectedQuestion"] != null)
                                            questionResponse.DetectedQuestion = jsonObj["detectedQuestion"].ToString();
                                        if (jsonObj["questionType"] != null)
                                            questionResponse.QuestionType = jsonObj["questionType"].ToString();
                                        if (jsonObj["questionLanguage"] != null)
                                            questionResponse.QuestionLanguage = jsonObj["questionLanguage"].ToString();
                                        
                                        // The metadata event fires here with whatever values are
                                        // set at this point, which may be null. It can fire again
                                        // after the stream ends with the final values.
                                        LogStreamingMessage($"[Streaming] About to raise metadata event - SessionId: '{questionResponse.SessionId}', DetectedQuestion: '{questionResponse.DetectedQuestion}'");
                                        // Notify about metadata for the clarifying questions
                                        OnClarifyingQuestionMetadata?.Invoke(questionResponse.SessionId, questionResponse.DetectedQuestion);
                                    }
                                }
                                // Handle flat response format with done flag
                                else if (jsonObj["done"] != null)
                                {
                                    // The flat format carries the whole QuestionResponse at the
                                    // top level. A line whose done is false is ignored without any
                                    // further processing.
                                    var done = jsonObj["done"]?.Value<bool>() ?? false;
                                    if (done)
                                    {
                                        LogStreamingMessage("[Streaming] Detected flat response format");
                                        LogStreamingMessage($"[Streaming] Raw flat response data: {jsonData}");
                                        
                                        // Parse the entire response directly
                                        try
                                        {
                                            // The parsed payload is only stored here, and it is
                                            // applied after the loop so that the answer comes from
                                            // the accumulated streamed text.
                                            LogStreamingMessage($"[Streaming] About to parse flat JSON: {jsonData.Substring(0, Math.Min(200, jsonData.Length))}...");
                                            var parsedResponse = JsonConvert.DeserializeObject<QuestionResponse>(jsonData);
                                            if (parsedResponse != null)
                                            {
                                                LogStreamingMessage($"[Streaming] Parsed flat response - RequiresClarification: {parsedResponse.RequiresClarification}, ClarifyingQuestions: {parsedResponse.ClarifyingQuestions?.Count ?? 0}");
                                                LogStreamingMessage($"[Streaming] Parsed flat DetectedQuestion: '{parsedResponse.DetectedQuestion}'");
                                                // Store the parsed response for later processing
                                                streamingParsedResponse = parsedResponse;
                                                LogStreamingMessage("[Streaming] Stored flat parsed response for later processing");
                                            }
                                            else
                                            {
                                                LogStreamingMessage("[Streaming] Failed to deserialize flat response - parsedResponse is null");
                                            }
                                        }
                                        catch (Exception parseEx)
                                        {
                                            LogStreamingMessage($"[Streaming] Error parsing flat response data: {parseEx.Message}");
                                        }
                                        // Reading stops after the flat completion event, even when
                                        // parsing it failed.
                                        break;
                                    }
                                }
                                // Handle current AI server format: {"text": "..."} without "done" flag
                                else if (jsonObj["text"] != null)
                                {
                                    // This format has no done flag; the stream ends through
                                    // [DONE], an empty data payload, or the end of the body.
                                    LogStreamingMessage($"[Streaming] *** PROCESSING TEXT CHUNK ***");
                                    
                                    // The text is appended in both modes, so fullResponse always
                                    // holds the complete answer, or the complete
                                    // clarifying-question JSON, by the time the loop ends.
                                    var textChunk = jsonObj["text"].ToString();
                                    if (!string.IsNullOrEmpty(textChunk))
                                    {
                                        // Accumulate all text chunks for complete parsing
                                        fullResponse.Append(textChunk);
                                        LogStreamingMessage($"[Streaming] Received text chunk: {textChunk}");
                                        LogStreamingMessage($"[Streaming] questionResponse.RequiresClarification = {questionResponse.RequiresClarification}");
                                        
                                        // Try to parse accumulated content for clarifying questions if we're expecting them
                                        if (questionResponse.RequiresClarification)
                                        {
                                            // Trim is needed so that the fence and brace checks at
                                            // the start and end are not thrown off by surrounding
                                            // whitespace or newlines.
                                            var currentText = fullResponse.ToString().Trim();
                                            LogStreamingMessage($"[Streaming] In clarifying questions mode, currentText length: {currentText.Length}");
                                            LogStreamingMessage($"[Streaming] Current text preview: {(currentText.Length > 100 ? currentText.Substring(0, 100) + "..." : currentText)}");
                                            
                                            // Do NOT send text chunks to UI in clarifying questions mode
                                            LogStreamingMessage($"[Streaming] NOT sending chunk to UI - in clarifying questions mode");
                                            
                                            LogStreamingMessage($"[Streaming] Checking if currentText contains 'clarifyingQuestions': {currentText.Contains("clarifyingQuestions")}");
                                            
                                            // The cheap substring test avoids attempting a parse
                                            // until the key has appeared in the text.
                                            if (currentText.Contains("clarifyingQuestions"))
                                            {
                                                LogStreamingMessage("[Streaming] Found clarifyingQuestions in text, attempting to parse...");
                                                try
                                                {
                                                    // First, try to extract JSON from markdown if present
                                                    var jsonText = currentText;
                                                    LogStreamingMessage($"[Streaming] Original text starts with markdown: {currentText.StartsWith("```json") || currentText.StartsWith("```")}");
                                                    
                                                    // Any text starting with a triple-backtick fence is
                                                    // cut from its first '{' to its last '}'. For
                                                    // example, in ```json then a newline, then {"a":1},
                                                    // then ```, the braces sit at indices 8 and 14, so
                                                    // Substring(8, 7) yields {"a":1}.
                                                    if (currentText.StartsWith("```json") || currentText.StartsWith("```"))
                                                    {
                                                        var startIndex = currentText.IndexOf('{');
                                                        var endIndex = currentText.LastIndexOf('}');
                                                        if (startIndex >= 0 && endIndex > startIndex)
                                                        {
                                                            jsonText = currentText.Substring(startIndex, endIndex - startIndex + 1);
                                                            LogStreamingMessage($"[Streaming] Extracted JSON from markdown: {jsonText.Length} chars");
                                                        }
                                                    }
                                                    
                                                    LogStreamingMessage($"[Streaming] JSON text starts with {{ and ends with }}: {jsonText.StartsWith("{") && jsonText.EndsWith("}")}");
                                                    
                                                    // A full parse is tried only when the text looks
                                                    // like a closed object. Partial text that happens to
                                                    // end on an inner '}' fails to parse and is caught
                                                    // below, to be retried on the next chunk.
                                                    if (jsonText.StartsWith("{") && jsonText.EndsWith("}"))
                                                    {
                                                        LogStreamingMessage("[Streaming] Attempting to parse complete JSON...");
                                                        var parsedResponse = JsonConvert.DeserializeObject<JObject>(jsonText);
                                                        LogStreamingMessage("[Streaming] JSON parsed successfully, checking for clarifyingQuestions array...");
                                                        
                                                        if (parsedResponse["clarifyingQuestions"] != null)
                                                        {
                                                            var questionsArray = parsedResponse["clarifyingQuestions"] as JArray;
                                                            // The loop starts at the number of questions already
                                                            // held. For example, if two were raised earlier and
                                                            // the array now holds four, only items 2 and 3
                                                            // become new questions, so each item is raised once
                                                            // as long as the array keeps its order.
                                                            LogStreamingMessage($"[Streaming] Found clarifyingQuestions array with {questionsArray.Count} questions");
                                                            LogStreamingMessage($"[Streaming] Already processed {questionResponse.ClarifyingQuestions.Count} questions");
                                                            
                                                            // Only process questions we haven't seen yet
                                                            for (int i = questionResponse.ClarifyingQuestions.Count; i < questionsArray.Count; i++)
                                                            {
                                                                var questionItem = questionsArray[i];
                                                                // Missing id, question or type fields become null;
                                                                // Options always starts as an empty list, so
                                                                // consumers can enumerate it without a null check.
                                                                var clarifyingQuestion = new ClarifyingQuestion
                                                                {
                                                                    Id = questionItem["id"]?.ToString(),
                                                                    Question = questionItem["question"]?.ToString(),
                                                                    Type = questionItem["type"]?.ToString(),
                                                                    Options = new List<string>()
                                                                };
                                                                
                                                                if (questionItem["options"] != null)
                                                                {
                                                                    foreach (var option in questionItem["options"])
                                                                    {
                                                                        clarifyingQuestion.Options.Add(option?.ToString());
                                                                    }
                                                                }
                                                                
                                                                // The question is added to the list before the event
                                                                // fires, so a handler that reads questionResponse
                                                                // already sees it.
                                                                questionResponse.ClarifyingQuestions.Add(clarifyingQuestion);
                                                                LogStreamingMessage($"[Streaming] Triggering clarifying question event for question {i + 1}: {clarifyingQuestion.Id}");
                                                                // Notify UI about this specific question
                                                                OnClarifyingQuestionReceived?.Invoke(clarifyingQuestion);
                                                            }
                                                            
                                                            LogStreamingMessage($"[Streaming] Finished processing clarifying questions. Total now: {questionResponse.ClarifyingQuestions.Count}");
                                                        }
                                                        else
                                                        {
                                                            LogStreamingMessage("[Streaming] No clarifyingQuestions array found in parsed JSON");
                                                        }
                                                    }
                                                    else if (currentText.Contains("\"question\"") && currentText.Contains("\"id\""))
                                                    {
                                                        // Try to extract individual questions even if JSON isn't complete
                                                        LogStreamingMessage("[Streaming] JSON not complete, trying regex parsing...");
                                                        
                                                        // Look for individual question patterns even in partial JSON
                                                        var questionMatches = System.Text.RegularExpressions.Regex.Matches(currentText, @"\{[^{}]*""question""[^{}]*\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                                        LogStreamingMessage($"[Streaming] Found {questionMatches.Count} potential question matches");
                                                        
                                                        // Each match from the pattern above is a span
                                                        // between braces with no nested braces inside,
                                                        // containing "question". Such a span is usually a
                                                        // single finished question object, which can be
                                                        // parsed while the surrounding array is still
                                                        // incomplete.
                                                        foreach (System.Text.RegularExpressions.Match match in questionMatches)
                                                        {
                                                            try
                                                            {
                                                                // A span that is not valid JSON throws
                                                                // JsonException, which is caught for this match
                                                                // alone, so the other matches are still tried.
                                                                var questionJson = JsonConvert.DeserializeObject<JObject>(match.Value);
                                                                var questionId = questionJson["id"]?.ToString();
                                                                
                                                                // Check if we already have this question
                                                                if (!string.IsNullOrEmpty(questionId) && !questionResponse.ClarifyingQuestions.Any(q => q.Id == questionId))
                                                                {
                                                                    var clarifyingQuestion = new ClarifyingQuestion
                                                                    {
                                                                        Id = questionId,
                                                                        Question = questionJson["question"]?.ToString(),
                                                                        Type = questionJson["type"]?.ToString(),
                                                                        Options = new List<string>()
                                                                    };

                                                                    if (questionJson["options"] != null)
                                                                    {
                                                                        foreach (var option in questionJson["options"])
                                                                        {
                                                                            clarifyingQuestion.Options.Add(option?.ToString());
                                                                        }
                                                                    }
                                                                    
                                                                    questionResponse.ClarifyingQuestions.Add(clarifyingQuestion);
                                                                    LogStreamingMessage($"[Streaming] Found partial question, triggering event for question ID: {questionId}");
                                                                    // Notify UI about this partial question
                                                                    OnClarifyingQuestionReceived?.Invoke(clarifyingQuestion);
                                                                }
                                                            }
                                                            catch (JsonException ex)
                                                            {
                                                                LogStreamingMessage($"[Streaming] Individual question parsing failed: {ex.Message}");
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        LogStreamingMessage("[Streaming] JSON not ready for regex parsing either");
                                                    }
                                                }
                                                catch (JsonException ex)
                                                {
                                                    // Parse failures are expected while the JSON is
                                                    // still arriving; the next text chunk repeats the
                                                    // attempt on the longer buffer.
                                                    LogStreamingMessage($"[Streaming] JSON parsing failed: {ex.Message}, continuing to accumulate...");
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogStreamingMessage($"[Streaming] Unexpected error during JSON parsing: {ex.Message}");
                                                }
                                            }
                                            else
                                            {
                                                LogStreamingMessage("[Streaming] Text does not contain 'clarifyingQuestions' yet, continuing to accumulate...");
                                            }
                                        }
                                        else
                                        {
                                            LogStreamingMessage($"[Streaming] NOT in clarifying questions mode - RequiresClarification: {questionResponse.RequiresClarification}");
                                            LogStreamingMessage($"[Streaming] Sending regular text chunk: {textChunk}");
                                            // Outside clarification mode, every non-empty text
                                            // piece goes straight to subscribers for live display.
                                            OnChunkReceived?.Invoke(textChunk);
                                        }
                                    }
                                    continue; // Continue processing more chunks
                                }
                                else
                                {
                                    // Try old format for backward compatibility
                                    LogStreamingMessage($"[Streaming] Using fallback OLD FORMAT for jsonData: {jsonData}");
                                    
                                    // Payloads matching no newer shape are mapped onto StreamData,
                                    // whose chunk, done, fullResponse, classification and error
                                    // fields are read below; JSON that fails this mapping is
                                    // caught by the per-line handler.
                                    var streamData = JsonConvert.DeserializeObject<StreamData>(jsonData);
                                    if (!string.IsNullOrEmpty(streamData?.chunk))
                                    {
                                        fullResponse.Append(streamData.chunk);
                                        LogStreamingMessage($"[Streaming] OLD FORMAT - Received chunk: {streamData.chunk}");
                                        
                                        // Check if this chunk contains clarifying questions - if so, don't send it to UI
                                        LogStreamingMessage($"[Streaming] OLD FORMAT - RequiresClarification: {questionResponse.RequiresClarification}");
                                        // In this format, only chunks that contain the key are
                                        // held back in clarification mode; other chunks still
                                        // reach the UI.
                                        if (questionResponse.RequiresClarification && 
                                            streamData.chunk.Contains("clarifyingQuestions"))
                                        {
                                            LogStreamingMessage($"[Streaming] OLD FORMAT - Found clarifying questions in chunk, NOT calling OnChunkReceived");
                                            // Do NOT send clarifying questions JSON to UI
                                        }
                                        else
                                        {
                                            // Notify about chunk for real-time UI updates
                                            OnChunkReceived?.Invoke(streamData.chunk);
                                        }
                                    }

                                    // Completion is checked before the error field, so a payload
                                    // marked done is never reported as an error.
                                    if (streamData?.done == true)
                                    {
                                        LogStreamingMessage("[Streaming] Stream marked as complete");
                                        // The final response is already accumulated in our streaming
                                        if (!string.IsNullOrEmpty(streamData.fullResponse))
                                        {
                                            // When the server sends its own full response, it
                                            // replaces everything accumulated, so the returned
                                            // answer is the server's version rather than the
                                            // joined chunks.
                                            fullResponse.Clear();
                                            fullResponse.Append(streamData.fullResponse);
                                        }
                                        
                                        // Parse final classification data
                                        if (streamData.classification != null)
                                        {
                                            try
                                            {
                                                // The classification object is serialized and read
                                                // back as a QuestionResponse to map its fields by
                                                // name. The answer is not copied from it, so Answer
                                                // still comes from the accumulated text after the
                                                // loop.
                                                var classificationJson = JsonConvert.SerializeObject(streamData.classification);
                                                var parsedClassification = JsonConvert.DeserializeObject<QuestionResponse>(classificationJson);
                                                if (parsedClassification != null)
                                                {
                                                    questionResponse.RequestId = parsedClassification.RequestId;
                                                    questionResponse.Question = parsedClassification.Question;
                                                    questionResponse.DetectedQuestion = parsedClassification.DetectedQuestion;
                                                    questionResponse.QuestionType = parsedClassification.QuestionType;
                                                    questionResponse.QuestionLanguage = parsedClassification.QuestionLanguage;
                                                    questionResponse.Reasoning = parsedClassification.Reasoning;
                                                    questionResponse.ConfidenceLevel = parsedClassification.ConfidenceLevel;
                                                    questionResponse.RequiresClarification = parsedClassification.RequiresClarification;
                                                    questionResponse.ClarifyingQuestions = parsedClassification.ClarifyingQuestions;
                                                    questionResponse.SessionId = parsedClassification.SessionId;
                                                    questionResponse.NeedsRAG = parsedClassification.NeedsRAG;
                                                }
                                                // Every path through a completed older-format event
                                                // ends reading, whether or not the classification
                                                // could be parsed.
                                                break;
                                            }
                                            catch (Exception ex)
                                            {
                                                LogStreamingMessage($"[Streaming] Error parsing classification: {ex.Message}");
                                                break;
                                            }
                                        }
                                        break;
                                    }

                                    // An error event ends the call at once with a failure;
                                    // OnStreamingError is raised, but OnStreamingComplete is not,
                                    // and no partial text is returned.
                                    if (!string.IsNullOrEmpty(streamData?.error))
                                    {
                                        LogStreamingMessage($"[Streaming] Stream error: {streamData.error}");
                                        OnStreamingError?.Invoke(streamData.error);
                                        return new ApiResponse<QuestionResponse> { Success = false, Error = streamData.error };
                                    }
                                }
                            }
                            catch (Exception parseEx)
                            {
                                // The raw payload is logged next to the exception message, so a
                                // malformed event can be inspected without stopping the stream.
                                LogStreamingMessage($"[Streaming] Error parsing stream data: {parseEx.Message}");
                                LogStreamingMessage($"[Streaming] Raw data: {jsonData}");
                            }
                        }
                    }
                    
                    // finalAnswer is fixed here, and the same string is used for the flat-format
                    // answer, the fallback Answer and the completion event.
                    var finalAnswer = fullResponse.ToString();
                    
                    LogStreamingMessage($"[Streaming] Final response length: {finalAnswer.Length}");
                    
                    // Apply stored parsed response data from flat format
                    if (streamingParsedResponse != null)
                    {
                        // The stored flat payload overwrites every metadata field, including any
                        // questions collected from status and text events, but its Answer is
                        // replaced by the streamed text.
                        LogStreamingMessage($"[Streaming] Applying stored flat parsed response data");
                        questionResponse.RequestId = streamingParsedResponse.RequestId;
                        questionResponse.Question = streamingParsedResponse.Question;
                        questionResponse.Answer = finalAnswer; // Use accumulated streamed content
                        questionResponse.DetectedQuestion = streamingParsedResponse.DetectedQuestion;
                        questionResponse.QuestionType = streamingParsedResponse.QuestionType;
                        questionResponse.QuestionLanguage = streamingParsedResponse.QuestionLanguage;
                        questionResponse.Reasoning = streamingParsedResponse.Reasoning;
                        questionResponse.ConfidenceLevel = streamingParsedResponse.ConfidenceLevel;
                        questionResponse.RequiresClarification = streamingParsedResponse.RequiresClarification;
                        questionResponse.ClarifyingQuestions = streamingParsedResponse.ClarifyingQuestions;
                        questionResponse.SessionId = streamingParsedResponse.SessionId;
                        questionResponse.NeedsRAG = streamingParsedResponse.NeedsRAG;
                        LogStreamingMessage($"[Streaming] Flat Answer set to streamed content: {finalAnswer.Length} chars");
                        LogStreamingMessage($"[Streaming] Flat DetectedQuestion set to: '{questionResponse.DetectedQuestion}'");
                    }
                    
                    // Final attempt to parse clarifying questions not yet found during streaming
                    if (questionResponse.RequiresClarification && fullResponse.Length > 0)
                    {
                        // In clarification mode, with text present, the complete text gets one
                        // more parse to pick up questions that partial parsing missed. On this
                        // path questionResponse.Answer is not set to finalAnswer.
                        try
                        {
                            LogStreamingMessage($"[Streaming] Final parse check for clarifying questions: {finalAnswer.Substring(0, Math.Min(200, finalAnswer.Length))}...");
                            
                            // First, try to extract JSON from markdown if present
                            var jsonText = finalAnswer;
                            // This uses the same fence cut as during streaming, now applied to the
                            // complete, untrimmed text.
                            if (finalAnswer.StartsWith("```json") || finalAnswer.StartsWith("```"))
                            {
                                var startIndex = finalAnswer.IndexOf('{');
                                var endIndex = finalAnswer.LastIndexOf('}');
                                if (startIndex >= 0 && endIndex > startIndex)
                                {
                                    jsonText = finalAnswer.Substring(startIndex, endIndex - startIndex + 1);
                                }
                            }
                            
                            LogStreamingMessage($"[Streaming] Final parse: Attempting to parse JSON with length {jsonText.Length}");
                            
                            // Text that is not JSON throws here and is caught below, leaving the
                            // questions that were raised during streaming as the result.
                            var parsedResponse = JsonConvert.DeserializeObject<JObject>(jsonText);
                            LogStreamingMessage($"[Streaming] Final parse: JSON parsed successfully");
                            if (parsedResponse["clarifyingQuestions"] != null)
                            {
                                var questionsArray = parsedResponse["clarifyingQuestions"] as JArray;
                                LogStreamingMessage($"[Streaming] Final parse: Found {questionsArray.Count} questions in JSON");
                                // The loop continues from the count already held; for example, if
                                // three of five were raised while streaming, only the fourth and
                                // fifth are added and raised here.
                                LogStreamingMessage($"[Streaming] Final parse: Already processed {questionResponse.ClarifyingQuestions.Count} questions during streaming");
                                
                                // Process any remaining questions not yet processed during streaming
                                for (int i = questionResponse.ClarifyingQuestions.Count; i < questionsArray.Count; i++)
                                {
                                    var questionItem = questionsArray[i];
                                    var clarifyingQuestion = new ClarifyingQuestion
                                    {
                                        Id = questionItem["id"]?.ToString(),
                                        Question = questionItem["question"]?.ToString(),
                                        Type = questionItem["type"]?.ToString(),
                                        Options = new List<string>()
                                    };
                                    
                                    if (questionItem["options"] != null)
                                    {
                                        foreach (var option in questionItem["options"])
                                        {
                                            clarifyingQuestion.Options.Add(option?.ToString());
                                        }
                                    }
                                    
                                    // As during streaming, each question is added to the list
                                    // before its event fires, so the list and the events stay
                                    // consistent.
                                    questionResponse.ClarifyingQuestions.Add(clarifyingQuestion);
                                    LogStreamingMessage($"[Streaming] Final parse: Triggering clarifying question event for question {i + 1}: {clarifyingQuestion.Id}");
                                    // Notify UI about this question
                                    OnClarifyingQuestionReceived?.Invoke(clarifyingQuestion);
                                }
                                
                                LogStreamingMessage($"[Streaming] Final parse: Total clarifying questions processed: {questionResponse.ClarifyingQuestions.Count}");
                            }
                            else
                            {
                                LogStreamingMessage("[Streaming] Final parse: No clarifyingQuestions array found in JSON");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogStreamingMessage($"[Streaming] Error in final clarifying questions parse: {ex.Message}");
                        }
                    }
                    else
                    {
                        // Outside clarification mode, the accumulated text becomes the answer,
                        // replacing the value copied from a wrapped final event; the two are the
                        // same when no chunks came before it.
                        questionResponse.Answer = finalAnswer;
                    }
                    
                    // The metadata event fires again with the final values whenever a detected
                    // question is known; after a clarifying status event, subscribers receive it a
                    // second time.
                    if (!string.IsNullOrEmpty(questionResponse.DetectedQuestion))
                    {
                        LogStreamingMessage($"[Streaming] Invoking metadata event with DetectedQuestion: '{questionResponse.DetectedQuestion}'");
                        OnClarifyingQuestionMetadata?.Invoke(questionResponse.SessionId, questionResponse.DetectedQuestion);
                    }
                    
                    // The completion event always receives the raw accumulated text; in
                    // clarification mode this is the clarifying-question JSON, not a readable
                    // answer.
                    OnStreamingComplete?.Invoke(finalAnswer);
                    
                    LogStreamingMessage($"[Streaming] Final response DetectedQuestion: '{questionResponse.DetectedQuestion}'");
                    LogStreamingMessage($"[Streaming] Final response Answer length: {questionResponse.Answer?.Length ?? 0} chars");
                    // The whole response object is serialized into the log, so every final field
                    // can be checked from the log alone.
                    LogStreamingMessage($"[Streaming] Final response serialized: {JsonConvert.SerializeObject(questionResponse)}");
                    
                    // Success is reported even when some event lines failed to parse, because
                    // those failures were only logged.
                    return new ApiResponse<QuestionResponse>
                    {
                        Success = true,
                        Data = questionResponse
                    };
                }
            }
            catch (Exception ex)
            {
                // Network failures, HttpClient timeouts, and exceptions thrown outside the
                // per-line handler arrive here. Unlike the HTTP error paths above, this path also
                // raises OnStreamingError before returning the failure.
                LogStreamingMessage($"[Streaming] Exception in GetStreamingQuestionResponseAsync: {ex.Message}");
                OnStreamingError?.Invoke(ex.Message);
                return new ApiResponse<QuestionResponse> { Success = false, Error = ex.Message };
            }
        }
    }
}
