/*
 * Sends a user's clarification answers for an interview session to the backend and returns the
 * result as an ApiResponse<ClarificationResponse>, either from a single JSON POST or from a
 * streamed reply read line by line as "data: " records. ResolveClarificationAsync checks
 * authentication and the session id, then hands off to PostAsync or to
 * GetStreamingClarificationResponseAsync. The streaming reader builds its own request from the
 * shared _baseUrl, _authToken and _sessionId fields and raises the chunk, completion and error
 * events as data arrives. On an unauthorized SESSION_INVALIDATED reply it clears that shared
 * session state and swaps the open windows for a sign-in page. The file also holds a manual
 * trigger for the upgrade window and a generic GET helper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Windows.Controls;
using BraroRix.Models;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using Newtonsoft.Json;
using System.Linq;
using System.Windows;


namespace BraroRix.Services
{
    public partial class ProxyClient
    {
        /// <summary>
        /// Public entry point; null answers or history are not rejected and go into the request as
        /// null. Any exception, including one from the authentication step, is caught and returned
        /// as a failed response carrying the exception message instead of propagating.
        /// </summary>
        public async Task<ApiResponse<ClarificationResponse>> ResolveClarificationAsync(string sessionId, List<ClarificationAnswer> answers, bool useStreaming = true, List<ConversationMessage> conversationHistory = null, bool isCancelled = false)
        {
            try
            {
                LogMessage($"[ResolveClarificationAsync] Method called with sessionId: '{sessionId}', answers count: {answers?.Count ?? 0}, streaming: {useStreaming}, cancelled: {isCancelled}, history count: {conversationHistory?.Count ?? 0}");
                // Authentication runs before the session id check, so even a call with an empty
                // sessionId goes through the authentication step first.
                await EnsureAuthenticatedAsync();
                LogMessage("[ResolveClarificationAsync] Authentication check completed");

                // Null or empty sessionId fails fast with an error response, and no request is
                // sent.
                if (string.IsNullOrEmpty(sessionId))
                {
                    LogMessage("[ResolveClarificationAsync] Session ID is null or empty - returning error");
                    return new ApiResponse<ClarificationResponse>
                    {
                        Success = false,
                        Error = "Session ID is required for clarification resolution"
                    };
                }

                LogMessage(string.Format("Resolving clarification for session: {0}", sessionId));
                LogMessage(string.Format("Number of answers: {0}", answers?.Count ?? 0));
                LogMessage(string.Format("Is cancelled: {0}", isCancelled));
                LogMessage(string.Format("Conversation history count: {0}", conversationHistory?.Count ?? 0));
                LogMessage(string.Format("Streaming enabled: {0}", useStreaming));

                var endpoint = "/api/interview/resolve-clarification";
                // The anonymous object's property names become the JSON keys, and stream mirrors
                // useStreaming. On the streaming path this object is only logged, because the
                // streaming method builds its own equal body with stream fixed to true.
                var request = new
                {
                    sessionId = sessionId,
                    answers = answers,
                    stream = useStreaming,
                    conversationHistory = conversationHistory,
                    isCancelled = isCancelled
                };

                // The whole request, including every answer and the full conversation history,
                // goes into the log.
                LogMessage("Full request data: " + JsonConvert.SerializeObject(request));
                LogRequest("POST", endpoint, request);

                // Both branches pass their result through LogResponse before returning it, so
                // failures returned by the streaming reader are logged too.
                if (useStreaming)
                {
                    var streamingResult = await GetStreamingClarificationResponseAsync(sessionId, answers, conversationHistory, isCancelled);
                    LogResponse(endpoint, streamingResult);
                    return streamingResult;
                }
                else
                {
                    var result = await PostAsync<ClarificationResponse>(endpoint, request);
                    LogResponse(endpoint, result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogMessage("[ResolveClarificationAsync] Exception caught: " + ex.Message);
                LogMessage("[ResolveClarificationAsync] Stack trace: " + ex.StackTrace);
                return new ApiResponse<ClarificationResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends the POST itself so it can read the body as a stream, concatenating text chunks
        /// into ClarificationResponse.Answer. Returns failure on an HTTP error status, an error
        /// chunk or an exception; otherwise returns success even when no text arrived.
        /// </summary>
        private async Task<ApiResponse<ClarificationResponse>> GetStreamingClarificationResponseAsync(string sessionId, List<ClarificationAnswer> answers, List<ConversationMessage> conversationHistory = null, bool isCancelled = false)
        {
            try
            {
                var endpoint = "/api/interview/resolve-clarification";
                var request = new
                {
                    sessionId = sessionId,
                    answers = answers,
                    stream = true,
                    conversationHistory = conversationHistory,
                    isCancelled = isCancelled
                };

                // The endpoint is appended directly to _baseUrl, and the headers are set on this
                // message rather than taken from the client's defaults.
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl + endpoint)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")
                };

                // The bearer token and the X-Session-ID header are each added only when their
                // field is non-empty.
                if (!string.IsNullOrEmpty(_authToken))
                {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                }

                if (!string.IsNullOrEmpty(_sessionId))
                {
                    httpRequest.Headers.Add("X-Session-ID", _sessionId);
                }

                LogMessage(string.Format("[Clarification Streaming] Sending streaming request to {0}", endpoint));

                // ResponseHeadersRead makes SendAsync return once the headers arrive, so the loop
                // below can process records while the server is still sending; the default option
                // would buffer the whole body first.
                var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);

                // For a non-success status the whole body is read as text to be logged and
                // returned in the error.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    LogMessage($"[Clarification Streaming] HTTP Error {response.StatusCode}: {errorContent}");

                    // Check if this is a session invalidation error
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // If the 401 body is not JSON, or lacks the expected fields, the parse
                        // error is logged and control falls through to the generic HTTP error
                        // below.
                        try
                        {
                            // Dynamic parsing lets code and message be read without a typed model;
                            // each null-conditional makes a missing field compare as null and skip
                            // this branch.
                            var errorData = JsonConvert.DeserializeObject<dynamic>(errorContent);
                            if (errorData?.code?.ToString() == "SESSION_INVALIDATED")
                            {
                                // Handle session invalidation
                                string message = errorData?.message?.ToString() ?? "You have been logged out because you logged in from another device.";
                                LogMessage($"Session invalidated during clarification streaming - {message}");

                                // Clear local session state
                                ClearAuthToken();
                                // The header is removed from the client defaults as well, so later
                                // requests through _httpClient no longer carry the old session id.
                                _sessionId = null;
                                _httpClient.DefaultRequestHeaders.Remove("X-Session-ID");

                                // Show sign-in page
                                Application.Current?.Dispatcher.BeginInvoke(() =>
                                {
                                    // BeginInvoke queues this work on the UI thread without
                                    // waiting, so the failure response below is returned before
                                    // the windows change. If Application.Current is null, nothing
                                    // is queued.
                                    try
                                    {
                                        LogMessage("Creating sign-in page...");
                                        // The sign-in page is created before the close loop, and
                                        // the identity check in that loop keeps it from being
                                        // closed.
                                        var signInPage = new WelcomePage();

                                        // Close any open main window
                                        foreach (Window window in Application.Current.Windows.Cast<Window>().ToList())
                                        {
                                            // ToList takes a snapshot because closing windows
                                            // changes Application.Current.Windows during the loop;
                                            // notification windows stay open so the warning can
                                            // appear.
                                            if (window != signInPage && !(window is CustomControls.NotificationWindow))
                                            {
                                                window.Close();
                                            }
                                        }

                                        LogMessage("Showing sign-in page...");
                                        signInPage.Show();
                                        signInPage.Activate();
                                        signInPage.Focus();

                                        // Use NotificationService instead of basic MessageBox
                                        NotificationService.ShowWarning(message, "Session Invalidated");
                                    }
                                    catch (Exception notifyEx)
                                    {
                                        LogMessage($"Error handling session invalidation: {notifyEx.Message}");
                                        LogMessage($"Stack trace: {notifyEx.StackTrace}");
                                        // If building or showing the sign-in page throws, the user
                                        // is told to restart instead.
                                        NotificationService.ShowError($"Session invalidated: {message}\n\nError: {notifyEx.Message}\n\nPlease restart the application.", "Session Error");
                                    }
                                });

                                // This is the only failure path in the method that sets StatusCode
                                // on the response.
                                return new ApiResponse<ClarificationResponse>
                                {
                                    Success = false,
                                    Error = "Session invalidated",
                                    StatusCode = response.StatusCode
                                };
                            }
                        }
                        catch (Exception parseEx)
                        {
                            LogMessage($"Error parsing session invalidation in clarification streaming: {parseEx.Message}");
                        }
                    }

                    // Other non-success statuses, and 401s that are not session invalidation,
                    // return the status and raw body as the error text.
                    return new ApiResponse<ClarificationResponse>
                    {
                        Success = false,
                        Error = $"HTTP {response.StatusCode}: {errorContent}"
                    };
                }

                // fullResponse collects the streamed text and may later be replaced by the
                // completion chunk's copy; clarificationResponse fills in as chunks arrive.
                var fullResponse = new StringBuilder();
                var clarificationResponse = new ClarificationResponse();

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new StreamReader(stream))
                {
                    LogMessage("[Clarification Streaming] Starting to read streaming response...");

                    string line;
                    // ReadLineAsync returns null at end of stream. The loop also stops on an end
                    // marker or a done chunk, and the method returns early on an error chunk.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        LogMessage($"[Clarification Streaming] Raw line: '{line}'");

                        // Only lines starting with "data: " are parsed; Substring(6) drops that
                        // six-character prefix, so "data: [DONE]" yields "[DONE]". Blank separator
                        // lines and other lines are logged and skipped.
                        if (line.StartsWith("data: "))
                        {
                            var jsonData = line.Substring(6);

                            // Check for end marker
                            if (string.IsNullOrWhiteSpace(jsonData) || jsonData == "[DONE]")
                            {
                                // An empty payload after the prefix is treated as the end of the
                                // stream, the same as [DONE].
                                LogMessage("[Clarification Streaming] Received end marker, breaking");
                                break;
                            }

                            try
                            {
                                // A record that fails to deserialize is logged and skipped by the
                                // continue below, so its text never reaches fullResponse.
                                var chunk = JsonConvert.DeserializeObject<ClarificationStreamChunk>(jsonData);

                                // Done is checked before Chunk and Error, so any text or error
                                // carried on the completion record itself is not processed
                                // separately.
                                if (chunk?.Done == true)
                                {
                                    LogMessage("[Clarification Streaming] Stream marked as complete");

                                    // Capture any final data from the completion chunk
                                    if (!string.IsNullOrEmpty(chunk.OriginalQuestion))
                                    {
                                        clarificationResponse.OriginalQuestion = chunk.OriginalQuestion;
                                        LogMessage(string.Format("[Clarification Streaming] Captured originalQuestion: '{0}'", chunk.OriginalQuestion));
                                    }

                                    // Update fullResponse with the complete response from completion chunk
                                    if (!string.IsNullOrEmpty(chunk.FullResponse))
                                    {
                                        // When the completion record carries FullResponse, it
                                        // replaces the accumulated chunks; when it is empty, the
                                        // concatenated chunks are kept, and either way that text
                                        // is passed to the completion event.
                                        fullResponse.Clear();
                                        fullResponse.Append(chunk.FullResponse);
                                        LogMessage(string.Format("[Clarification Streaming] Using fullResponse from completion: {0} chars", chunk.FullResponse.Length));
                                    }

                                    // Notify completion
                                    OnClarificationStreamingComplete?.Invoke(fullResponse.ToString());
                                    break;
                                }

                                // Text is appended and its event raised before the Error check, so
                                // a record carrying both delivers its text first and then fails.
                                if (!string.IsNullOrEmpty(chunk?.Chunk))
                                {
                                    fullResponse.Append(chunk.Chunk);
                                    LogMessage(string.Format("[Clarification Streaming] Received chunk: {0}", chunk.Chunk));

                                    // Notify chunk received
                                    OnClarificationChunkReceived?.Invoke(chunk.Chunk);
                                }

                                // An error record ends the call at once; text gathered so far is
                                // discarded, and the error event fires before returning.
                                if (!string.IsNullOrEmpty(chunk?.Error))
                                {
                                    LogMessage(string.Format("[Clarification Streaming] Stream error: {0}", chunk.Error));
                                    OnClarificationStreamingError?.Invoke(chunk.Error);

                                    return new ApiResponse<ClarificationResponse>
                                    {
                                        Success = false,
                                        Error = chunk.Error
                                    };
                                }
                            }
                            catch (Exception parseEx)
                            {
                                LogMessage(string.Format("[Clarification Streaming] Error parsing chunk: {0}", parseEx.Message));
                                continue;
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("[Clarification Streaming] Non-data line: '{0}'", line));
                        }
                    }

                    // Process the complete response
                    var fullResponseText = fullResponse.ToString();
                    LogMessage(string.Format("[Clarification Streaming] Final response length: {0}", fullResponseText.Length));

                    // When nothing was collected, Answer and Success on the data are left at their
                    // defaults, yet the outer response below still reports success.
                    if (!string.IsNullOrEmpty(fullResponseText))
                    {
                        try
                        {
                            clarificationResponse.Answer = fullResponseText;
                            clarificationResponse.Success = true;
                        }
                        catch (Exception parseEx)
                        {
                            LogMessage(string.Format("[Clarification Streaming] Error parsing final response: {0}", parseEx.Message));

                            // Fallback to simple answer format
                            clarificationResponse.Answer = fullResponseText;
                            clarificationResponse.Success = true;
                        }
                    }

                    // The outer Success is true on every path that reaches here, whether the loop
                    // ended by a marker, a done record or end of stream.
                    return new ApiResponse<ClarificationResponse>
                    {
                        Success = true,
                        Data = clarificationResponse
                    };
                }
            }
            catch (Exception ex)
            {
                // Only exceptions and error records raise OnClarificationStreamingError; HTTP
                // error statuses, including session invalidation, return without raising it.
                LogMessage(string.Format("[Clarification Streaming] Exception: {0}", ex.Message));
                OnClarificationStreamingError?.Invoke(ex.Message);

                return new ApiResponse<ClarificationResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Shows the upgrade window for a locally built mismatch response with fixed server and
        /// minimum versions, the client's current version and the installer URL, without contacting
        /// the server.
        /// </summary>
        public void TestVersionMismatchFlow()
        {
            LogMessage("Testing version mismatch flow manually");

            // Create a test version mismatch response
            var testVersionMismatch = new VersionMismatchResponse
            {
                Error = "Version mismatch detected (TEST)",
                ClientVersion = VersionService.Instance.GetCurrentVersion(),
                ServerVersion = "1.0.0",
                MinimumClientVersion = "1.0.0",
                UpgradeRequired = true,
                UpgradeUrl = INSTALLER_URL
            };

            // Test immediate upgrade window
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    LogMessage("Creating test upgrade window...");
                    // The window is built and shown on the UI thread through the dispatcher; any
                    // failure is logged and reported by a notification instead of being thrown.
                    var upgradeWindow = new UpgradeWindow(testVersionMismatch);
                    upgradeWindow.Show();
                    upgradeWindow.Activate();
                    LogMessage("Test upgrade window shown successfully");
                }
                catch (Exception ex)
                {
                    LogMessage($"Error showing test upgrade window: {ex.Message}");
                    NotificationService.ShowError($"Error creating upgrade window: {ex.Message}", "Test Error");
                }
            });

        }

        /// <summary>
        /// Sends a plain GET with only the client's default headers, since none are added per
        /// request here. ProcessResponseAsync turns the reply into the typed result, and any
        /// exception becomes a failed response with the exception message.
        /// </summary>
        private async Task<ApiResponse<T>> GetAsync<T>(string endpoint)
        {
            try
            {
                LogRequest("GET", endpoint);

                var response = await _httpClient.GetAsync(_baseUrl + endpoint);
                var result = await ProcessResponseAsync<T>(response);

                LogResponse(endpoint, result);
                return result;
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception in GET {0}: {1}", endpoint, ex.Message));
                return new ApiResponse<T>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

    }
}
