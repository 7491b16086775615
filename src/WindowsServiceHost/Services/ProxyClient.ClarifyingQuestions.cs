/*
 * Sends a multipart POST to the proxy's direct-clarify endpoint and returns the parsed result as
 * clarifying questions. The request carries the current session id, the two language choices, and
 * a JSON-serialized conversation history, a JPEG image, or both. The method authenticates first,
 * then relies on the class's shared _sessionId, _authToken, _baseUrl and _httpClient. A missing
 * session, missing input, HTTP error, unparsable body or thrown exception is returned as an
 * ApiResponse with Success false and an Error string rather than propagated.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BraroRix.Models;

namespace BraroRix.Services
{
    /// <summary>
    /// Client for communicating with the BraroRix proxy server
    /// </summary>
    public partial class ProxyClient
    {
        /// <summary>
        /// Get clarifying questions using conversation history or an image
        /// </summary>
        public async Task<ApiResponse<DirectClarifyResponse>> GetDirectClarifyingQuestionsAsync(
            List<ConversationMessage> conversationHistory = null,
            byte[] imageBytes = null,
            string programmingLanguage = "JavaScript",
            string questionLanguage = "English")
        {
            try
            {
                // This runs inside the try, so an authentication call that throws is turned into
                // an error response by the outer catch.
                await EnsureAuthenticatedAsync();

                if (string.IsNullOrEmpty(_sessionId))
                {
                    return new ApiResponse<DirectClarifyResponse>
                    {
                        Success = false,
                        Error = "No active interview session"
                    };
                }

                // An empty history with an image passes this check, while an empty history with a
                // null image fails. A zero-length image array also passes, but it is skipped
                // later, so that request carries neither history nor image.
                if (conversationHistory == null || conversationHistory.Count == 0)
                {
                    if (imageBytes == null)
                    {
                        return new ApiResponse<DirectClarifyResponse>
                        {
                            Success = false,
                            Error = "Must provide either conversation history or an image"
                        };
                    }
                }

                var endpoint = "/api/direct-clarify";

                using (var content = new MultipartFormDataContent())
                {
                    // Add sessionId as form field
                    content.Add(new StringContent(_sessionId), "sessionId");
                    // The form field names are sent exactly as written, mixing snake_case and
                    // camelCase, so renaming any of them changes the field the server receives.
                    content.Add(new StringContent(programmingLanguage), "programming_language");
                    content.Add(new StringContent(questionLanguage), "questionLanguage");

                    // Add conversation history if provided
                    if (conversationHistory != null && conversationHistory.Count > 0)
                    {
                        // The whole history travels as a single JSON string field rather than one
                        // part per message.
                        var historyJson = JsonConvert.SerializeObject(conversationHistory);
                        content.Add(new StringContent(historyJson), "conversationHistory");
                    }

                    // Add image if provided
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        var imageContent = new ByteArrayContent(imageBytes);
                        // The bytes are labelled as JPEG with a fixed filename whatever their
                        // actual format, because no conversion is done here.
                        imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                        content.Add(imageContent, "image", "screenshot.jpg");
                    }

                    // The bearer header is set on this request message only, leaving the shared
                    // client's default headers untouched.
                    var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + endpoint)
                    {
                        Content = content
                    };

                    // Add authentication
                    if (!string.IsNullOrEmpty(_authToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                    }

                    LogMessage($"Calling Direct Clarify API - History: {conversationHistory?.Count ?? 0} messages, Image: {imageBytes != null}");

                    var response = await _httpClient.SendAsync(request);
                    // The body is read before the status is checked, so error responses can
                    // include the server's text in both the log and the returned Error.
                    var responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            // The server's own ApiResponse is returned unchanged, so Success and
                            // Error come from the server. The log line falls back to 0 when Data,
                            // Questions or RemainingRequests is absent.
                            var result = JsonConvert.DeserializeObject<ApiResponse<DirectClarifyResponse>>(responseBody);
                            LogMessage($"Direct Clarify success - Questions: {result?.Data?.Questions?.Count ?? 0}, Remaining: {result?.Data?.RemainingRequests ?? 0}");
                            return result;
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"Failed to deserialize Direct Clarify response: {ex.Message}");
                            return new ApiResponse<DirectClarifyResponse>
                            {
                                Success = false,
                                Error = "Failed to parse response"
                            };
                        }
                    }
                    else
                    {
                        LogMessage($"Direct Clarify HTTP Error: {response.StatusCode} - {responseBody}");
                        // For example, a 401 with body "expired" yields the Error "HTTP
                        // Unauthorized: expired".
                        return new ApiResponse<DirectClarifyResponse>
                        {
                            Success = false,
                            Error = $"HTTP {response.StatusCode}: {responseBody}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and the stack trace is dropped from both the
                // log and the response.
                LogMessage($"Exception in GetDirectClarifyingQuestionsAsync: {ex.Message}");
                return new ApiResponse<DirectClarifyResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
    }
}
