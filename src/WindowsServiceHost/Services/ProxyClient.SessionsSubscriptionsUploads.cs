/*
 * Talks to the backend for session restarts, the demo session lifecycle, subscription and payment
 * calls, plan pricing, and uploads of context documents and embeddings. Most methods log the
 * request, call the shared GetAsync or PostAsync helpers and pass back their ApiResponse, turning
 * exceptions into failed responses instead of throwing. State is shared through _sessionId, which
 * has to stay in step with the X-Session-ID default header on _httpClient. StartDemoSessionAsync
 * and RestartSessionAsync set both, EndDemoSessionAsync clears both, and the restart, end and
 * status calls refuse to run while _sessionId is empty. Subscription status and plan lists are
 * cached in fields with local-time expiries, which forceRefresh or ClearSubscriptionCache bypass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using BraroRix.Models;
using static BraroRix.Models.AppConfig;
using System.Net.WebSockets;
using System.Text.Json;
using System.Net;
using System.Security.Cryptography;


namespace BraroRix.Services
{
    public partial class ProxyClient
    {
        /// <summary>
        /// Swaps the current session for the one returned by POST /api/sessions/restart and moves
        /// the X-Session-ID header to the new ID. It needs a session set by an earlier call. An
        /// UnauthorizedAccessException comes back as a 401 response, and any other exception comes
        /// back as a failed response with no status code.
        /// </summary>
        public async Task<ApiResponse<RestartSessionResponse>> RestartSessionAsync()
        {
            try
            {
                await EnsureAuthenticatedAsync();

                // A missing session is reported without contacting the server, and null and empty
                // IDs are treated alike.
                if (string.IsNullOrEmpty(_sessionId))
                {
                    LogMessage("Attempted to restart session but no active session found");
                    return new ApiResponse<RestartSessionResponse>
                    {
                        Success = false,
                        Error = "No active session to restart"
                    };
                }

                LogMessage($"Restarting session: {_sessionId}");

                // The body has no fields, so the only session identifier sent is the X-Session-ID
                // header already on the client.
                var requestData = new { }; // Empty request body

                LogRequest("POST", "/api/sessions/restart", requestData);
                var response = await PostAsync<RestartSessionResponse>(
                    "/api/sessions/restart",
                    requestData);

                LogResponse("/api/sessions/restart", response);

                if (response.Success && response.Data != null)
                {
                    // Update our stored session ID
                    var oldSessionId = _sessionId;
                    // State changes only when the call succeeded and returned data, so a failed
                    // restart leaves the old ID and header in place. The old ID is kept here only
                    // for the log line below.
                    _sessionId = response.Data.SessionId;

                    // Update session header
                    _httpClient.DefaultRequestHeaders.Remove("X-Session-ID");
                    // Remove comes before Add because HttpHeaders.Add appends a further value
                    // rather than replacing, which would send two session IDs. Remove does nothing
                    // when the header is absent.
                    _httpClient.DefaultRequestHeaders.Add("X-Session-ID", _sessionId);

                    LogMessage($"Session restarted successfully. Old ID: {oldSessionId}, New ID: {_sessionId}");

                    // Handle document preservation info
                    if (response.Data.DocumentsPreserved && response.Data.DocumentTypes?.Count > 0)
                    {
                        LogMessage($"Documents preserved: {string.Join(", ", response.Data.DocumentTypes)}");
                    }
                    else
                    {
                        // This branch runs when DocumentsPreserved is false, and also when it is
                        // true but DocumentTypes is null or empty, because ?.Count yields null and
                        // null > 0 is false.
                        LogMessage("No documents were preserved (none found)");
                    }
                }
                else
                {
                    // On failure no field or header is touched, and the server's response is
                    // returned unchanged.
                    LogMessage($"Failed to restart session: {response.Error}");
                }

                return response;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogMessage($"Authentication error during session restart: {ex.Message}");
                return new ApiResponse<RestartSessionResponse>
                {
                    Success = false,
                    Error = ex.Message,
                    StatusCode = System.Net.HttpStatusCode.Unauthorized
                };
            }
            catch (Exception ex)
            {
                LogMessage($"Error restarting session: {ex.Message}");
                return new ApiResponse<RestartSessionResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Starts a demo with POST /api/demo/start and, on success with data, adopts the returned
        /// ID as the client's current session in both _sessionId and the X-Session-ID header. It
        /// also keeps the demo flag, token cap, message and expiry. Nothing is stored when the call
        /// fails or returns no data.
        /// </summary>
        public async Task<ApiResponse<DemoSessionResponse>> StartDemoSessionAsync()
        {
            try
            {
                // First, ensure we're authenticated
                await EnsureAuthenticatedAsync();

                LogMessage("Starting demo session");

                var requestData = new { }; // Empty request body

                // Make the API call to start a demo session
                LogRequest("POST", "/api/demo/start", requestData);
                var response = await PostAsync<DemoSessionResponse>(
                    "/api/demo/start",
                    requestData);

                LogResponse("/api/demo/start", response);

                if (response.Success && response.Data != null)
                {
                    // Store the session ID in the client AND update the header
                    _sessionId = response.Data.SessionId;

                    // IMPORTANT: Update the header for future requests
                    _httpClient.DefaultRequestHeaders.Remove("X-Session-ID");
                    _httpClient.DefaultRequestHeaders.Add("X-Session-ID", _sessionId);

                    // The demo flag is taken from the server's reply, not forced to true. Below,
                    // the token cap becomes null when Restrictions is missing, and the server's
                    // Message text is kept as the demo instructions.
                    _isDemoSession = response.Data.IsDemoSession;

                    // Store restrictions
                    _demoTokenLimit = response.Data.Restrictions?.MaxTokensPerResponse;
                    _demoInstructions = response.Data.Message;
                    _demoExpiresAt = response.Data.ExpiresAt;

                    // The expiry is printed as year-month-day and 24-hour time with a fixed UTC
                    // suffix. A null _demoExpiresAt prints as an empty string.
                    LogMessage($"Demo session started successfully. Session ID: {_sessionId}, Duration: {response.Data.DurationMinutes} minutes, Expires at: {_demoExpiresAt:yyyy-MM-dd HH:mm:ss} UTC");
                }
                else
                {
                    LogMessage($"Failed to start demo session: {response.Error}");
                }

                return response;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogMessage($"Authentication error: {ex.Message}");
                return new ApiResponse<DemoSessionResponse>
                {
                    Success = false,
                    Error = ex.Message,
                    StatusCode = System.Net.HttpStatusCode.Unauthorized
                };
            }
            catch (Exception ex)
            {
                LogMessage($"Error starting demo session: {ex.Message}");
                return new ApiResponse<DemoSessionResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }


 

        /// <summary>
        /// Ends the current demo with POST /api/demo/end. The session ID, every demo field and the
        /// X-Session-ID header are cleared only when the server reports success, so after a failure
        /// the client still sends the old session and the call can be retried. Success is judged by
        /// the Success flag alone because the reply is untyped.
        /// </summary>
        public async Task<ApiResponse<object>> EndDemoSessionAsync()
{
    try
    {
        await EnsureAuthenticatedAsync();
        
        // This guard checks only that some session ID is held, so a session adopted through
        // RestartSessionAsync passes it as well.
        if (string.IsNullOrEmpty(_sessionId))
        {
            LogMessage("Attempted to end demo session but no active session found");
            return new ApiResponse<object>
            {
                Success = false,
                Error = "No active demo session to end"
            };
        }
        
        LogMessage($"Ending demo session: {_sessionId}");

        // Create request data
        var requestData = new { }; // Empty request body

        // Make the API call to end a demo session
        LogRequest("POST", "/api/demo/end", requestData);
        var response = await PostAsync<object>(
            "/api/demo/end", 
            requestData);
            
        LogResponse("/api/demo/end", response);

        if (response.Success)
        {
            // These resets return every demo field to its empty default, so later restart, end and
            // status calls stop at their empty-session guard.
            _sessionId = null;
            _isDemoSession = false;
            _demoTokenLimit = null;
            _demoInstructions = null;
            _demoExpiresAt = null;
            
            // Remove the session ID from the headers
            _httpClient.DefaultRequestHeaders.Remove("X-Session-ID");
            
            LogMessage("Demo session ended successfully");
        }
        else
        {
            LogMessage($"Failed to end demo session: {response.Error}");
        }

        return response;
    }
    catch (UnauthorizedAccessException ex)
    {
        LogMessage($"Authentication error during demo session end: {ex.Message}");
        return new ApiResponse<object>
        {
            Success = false,
            Error = ex.Message,
            StatusCode = System.Net.HttpStatusCode.Unauthorized
        };
    }
    catch (Exception ex)
    {
        LogMessage($"Error ending demo session: {ex.Message}");
        return new ApiResponse<object>
        {
            Success = false,
            Error = ex.Message
        };
    }
}

       
        /// <summary>
        /// Fetches the demo's remaining time with GET /api/demo/status. It sends no session ID of
        /// its own and depends on the header that StartDemoSessionAsync or RestartSessionAsync set
        /// alongside _sessionId. Unlike the other session calls, it logs only the outcome, not the
        /// request and response.
        /// </summary>
        public async Task<ApiResponse<DemoStatusResponse>> GetDemoStatusAsync()
        {
            try
            {
                await EnsureAuthenticatedAsync();

                if (string.IsNullOrEmpty(_sessionId))
                {
                    LogMessage("Attempted to get demo status but no active session found");
                    return new ApiResponse<DemoStatusResponse>
                    {
                        Success = false,
                        Error = "No active demo session"
                    };
                }

                LogMessage($"Getting demo session status for: {_sessionId}");

                // The session ID should already be in the headers from StartDemoSessionAsync

                var response = await GetAsync<DemoStatusResponse>(
                    "/api/demo/status");

                if (response.Success && response.Data != null)
                {
                    // RemainingMinutes is logged as the server reports it, and nothing here
                    // compares it with _demoExpiresAt.
                    LogMessage($"Demo status: {response.Data.RemainingMinutes} minutes remaining");
                }
                else
                {
                    LogMessage($"Failed to get demo status: {response.Error}");
                }

                return response;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogMessage($"Authentication error during demo status check: {ex.Message}");
                return new ApiResponse<DemoStatusResponse>
                {
                    Success = false,
                    Error = ex.Message,
                    StatusCode = System.Net.HttpStatusCode.Unauthorized
                };
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting demo status: {ex.Message}");
                return new ApiResponse<DemoStatusResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }




        #region Subscription and Payment Methods

        /// <summary>
        /// Gets the Stripe configuration including publishable key
        /// </summary>
        public async Task<ApiResponse<StripeConfigResponse>> GetStripeConfigAsync()
        {
            // There is no try/catch and no authentication check, so failures reach the caller in
            // whatever form GetAsync produces.
            LogMessage("Getting Stripe configuration");
            return await GetAsync<StripeConfigResponse>("/api/payments/config");
        }

        /// <summary>
        /// Disables auto-renewal for the user's subscription
        /// </summary>
        public async Task<ApiResponse<DisableAutoRenewalResponse>> DisableAutoRenewalAsync()
        {
            LogMessage("Disabling subscription auto-renewal");
            // The body is empty, so the request names no subscription beyond what the client's
            // default headers carry.
            var requestData = new { }; // Empty request body
            return await PostAsync<DisableAutoRenewalResponse>(
                "/api/subscriptions/disable-auto-renewal", 
                requestData);
        }

        /// <summary>
        /// Creates a subscription with the provided payment method ID
        /// </summary>
        public async Task<ApiResponse<PaymentResponse>> CreateSubscriptionAsync(string planId, string paymentMethodId)
        {
            LogMessage($"Creating subscription for plan: {planId}");

            // The anonymous property names give the JSON fields planId and paymentMethodId.
            // Neither value is checked here, so null IDs are passed on unchecked.
            var requestData = new
            {
                planId = planId,
                paymentMethodId = paymentMethodId
            };

            return await PostAsync<PaymentResponse>("/api/payments/create-subscription", requestData);
        }

        /// <summary>
        /// Creates a Stripe checkout session for subscription purchase
        /// </summary>
        public async Task<ApiResponse<CheckoutSessionResponse>> CreateCheckoutSessionAsync(string planId)
        {
            try
            {
                await EnsureAuthenticatedAsync();

                LogMessage($"Creating checkout session for plan: {planId}");
                // This logs the full URL by joining _baseUrl with the path that PostAsync receives
                // below.
                LogMessage($"Endpoint: {_baseUrl}/api/subscription/create-checkout-session");
                
                var requestData = new
                {
                    planId = planId
                };

                // This serialization exists only for the log line. The body actually sent is
                // produced inside PostAsync.
                LogMessage($"Creating checkout session with data: {Newtonsoft.Json.JsonConvert.SerializeObject(requestData)}");
                
                // A Bearer header built from _authToken is set only when no Authorization header
                // exists, so an existing value is never overwritten here.
                if (!_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                {
                    LogMessage("Adding Authorization header");
                    _httpClient.DefaultRequestHeaders.Authorization = 
                        new AuthenticationHeaderValue("Bearer", _authToken);
                }

                var response = await PostAsync<CheckoutSessionResponse>(
                    "/api/subscription/create-checkout-session", requestData);

                // RawContent is logged before success is checked, so the server's body is visible
                // on both paths.
                LogMessage($"Raw checkout response: {response.RawContent}");

                if (response.Success && response.Data != null)
                {
                    LogMessage("Checkout session created successfully");
                    LogMessage($"Checkout URL: {response.Data.Url}");
                    LogMessage($"Session ID: {response.Data.SessionId}");
                }
                else
                {
                    LogMessage($"Failed to create checkout session: {response.Error}");
                    LogMessage($"Status code: {response.StatusCode}");
                }

                return response;
            }
            catch (Exception ex)
            {
                // Every exception lands here, including UnauthorizedAccessException, and comes
                // back with no status code, unlike the session methods that map it to 401.
                LogMessage($"Error creating checkout session: {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                return new ApiResponse<CheckoutSessionResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Gets the current subscription status, with caching support
        /// </summary>
        public async Task<ApiResponse<SubscriptionStatusResponse>> GetSubscriptionStatusAsync(bool forceRefresh = false)
        {
            // Check if we have a valid cached response and aren't forcing a refresh
            if (!forceRefresh && _cachedSubscriptionStatus != null && DateTime.Now < _subscriptionCacheExpiry)
            {
                // A cache hit needs all three conditions: no forceRefresh, a stored value, and the
                // local time still before _subscriptionCacheExpiry. For example, if CacheDuration
                // were five minutes and the status was cached at 10:00, a call at 10:03 logs about
                // 120 s left and makes no request.
                LogMessage($"Using cached subscription status (expires in {(_subscriptionCacheExpiry - DateTime.Now).TotalSeconds:F0}s)");
                // A hit returns a new wrapper around the same cached object, with no StatusCode
                // set.
                return new ApiResponse<SubscriptionStatusResponse>
                {
                    Success = true,
                    Data = _cachedSubscriptionStatus
                };
            }
            
            LogMessage("Getting subscription status from API");
            var response = await GetAsync<SubscriptionStatusResponse>("/api/subscriptions/status");
            
            // Cache successful responses
            if (response.Success && response.Data != null)
            {
                // Only a success with data is cached. A failed call, even with forceRefresh,
                // leaves any earlier cache and its expiry untouched.
                _cachedSubscriptionStatus = response.Data;
                _subscriptionCacheExpiry = DateTime.Now.Add(CacheDuration);
                LogMessage($"Subscription status cached for {CacheDuration.TotalMinutes} minutes");
            }
            
            return response;
        }
        
        /// <summary>
        /// Clears the cached subscription status
        /// </summary>
        public void ClearSubscriptionCache()
        {
            _cachedSubscriptionStatus = null;
            // MinValue makes the time test fail by itself, in addition to the null check.
            _subscriptionCacheExpiry = DateTime.MinValue;
            LogMessage("Subscription cache cleared");
        }

        /// <summary>
        /// Creates a setup intent for future subscription payments
        /// </summary>
        public async Task<ApiResponse<SetupIntentResponse>> CreateSetupIntentAsync(string planId)
        {
            LogMessage($"Creating setup intent for plan: {planId}");

            var requestData = new
            {
                planId = planId
            };

            return await PostAsync<SetupIntentResponse>("/api/payments/create-setup-intent", requestData);
        }

        /// <summary>
        /// Checks if the user has a verified card
        /// </summary>
        public async Task<ApiResponse<CardVerificationResponse>> CheckCardVerificationAsync()
        {
            try
            {
                await EnsureAuthenticatedAsync();

                LogMessage("Checking if user has verified card");

                // Log the version headers being sent
                LogMessage($"Request headers: X-App-Version={_httpClient.DefaultRequestHeaders.GetValues("X-App-Version")?.FirstOrDefault()}, " +
                           $"X-Client-Version={_httpClient.DefaultRequestHeaders.GetValues("X-Client-Version")?.FirstOrDefault()}");

                // Make the request with proper session handling
                var response = await GetAsync<CardVerificationResponse>("/api/payments/verify-card");
                // The outcome is logged and returned unchanged. An exception becomes a failed
                // response with no status code.
                LogResponse("/api/payments/verify-card", response);

                return response;
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking card verification: {ex.Message}");
                return new ApiResponse<CardVerificationResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Creates a setup intent specifically for attaching a payment method for demo usage
        /// </summary>
        public async Task<ApiResponse<SetupCardForDemoResponse>> SetupCardForDemoAsync()
        {
            try
            {
                await EnsureAuthenticatedAsync();
                
                LogMessage("Creating setup intent for demo card");

                var requestData = new { }; // Empty request body
                // The body has no fields, so the server gets no plan or card details from this
                // call.
                var response = await PostAsync<SetupCardForDemoResponse>(
                    "/api/payments/setup-card-for-demo", requestData);

                LogResponse("/api/payments/setup-card-for-demo", response);
                return response;
            }
            catch (Exception ex)
            {
                LogMessage($"Error setting up card for demo: {ex.Message}");
                return new ApiResponse<SetupCardForDemoResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Checks the status of a card setup intent
        /// </summary>
        public async Task<ApiResponse<CardSetupStatusResponse>> CheckCardSetupStatusAsync(string setupIntentId)
        {
            try
            {
                await EnsureAuthenticatedAsync();

                // The ID becomes the last path segment. For example, abc gives
                // /api/payments/verify-card-setup/abc.
                string endpoint = $"/api/payments/verify-card-setup/{setupIntentId}";
                LogMessage($"Checking card setup status for: {setupIntentId}");

                var response = await GetAsync<CardSetupStatusResponse>(endpoint);
                LogResponse(endpoint, response);

                return response;
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking card setup status: {ex.Message}");
                return new ApiResponse<CardSetupStatusResponse>
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Helper method to check if the user has an active subscription
        /// </summary>
        public async Task<bool> HasActiveSubscriptionAsync()
        {
            try
            {
                // Use cached subscription status to avoid excessive API calls
                var statusResponse = await GetSubscriptionStatusAsync(forceRefresh: false);
                
                // Any failed or empty status counts as not subscribed, so network or server errors
                // yield false instead of throwing.
                if (!statusResponse.Success || statusResponse.Data == null)
                {
                    return false;
                }

                // Return true if the subscription is active and not expired
                bool isActive = statusResponse.Data.IsActive;
                // The expiry is converted to local time so it can be compared with DateTime.Now,
                // and a null expiry counts as never expiring. For example, IsActive true with an
                // expiry yesterday gives false, and IsActive true with no expiry gives true.
                var expiresAt = statusResponse.Data.ExpiresAt?.ToLocalTime();
                bool notExpired = expiresAt == null || expiresAt > DateTime.Now;

                return isActive && notExpired;
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking subscription status: {ex.Message}");
                return false;
            }
        }

        #endregion


        #region Subscription Plans Management

        /// <summary>
        /// Gets the available subscription plans from the server with caching
        /// </summary>
        public async Task<ApiResponse<SubscriptionPlan[]>> GetSubscriptionPlansAsync(bool forceRefresh = false)
        {
            try
            {
                // Return cached plans if available and not forcing a refresh
                if (!forceRefresh && _cachedSubscriptionPlans != null && DateTime.Now < _plansCacheExpiry)
                {
                    // This uses the same three-part test as the subscription status cache, but
                    // with its own fields and PlansCacheDuration.
                    LogMessage($"Using cached subscription plans (expires in {(_plansCacheExpiry - DateTime.Now).TotalSeconds:F0}s)");
                    return new ApiResponse<SubscriptionPlan[]>
                    {
                        Success = true,
                        Data = _cachedSubscriptionPlans
                    };
                }

                LogMessage("Fetching subscription plans from server");
                // A GET has no body, so null is logged as the request data.
                LogRequest("GET", "/api/subscription/plans", null);

                var response = await GetAsync<SubscriptionPlan[]>("/api/subscription/plans");

                LogResponse("/api/subscription/plans", response);

                if (response.Success && response.Data != null)
                {
                    // Cache the successful response
                    _cachedSubscriptionPlans = response.Data;
                    // As with subscription status, only a success with data refreshes the cache. A
                    // failure keeps the old plans until their expiry.
                    _plansCacheExpiry = DateTime.Now.Add(PlansCacheDuration);
                    LogMessage($"Subscription plans cached for {PlansCacheDuration.TotalMinutes} minutes");
                }

                return response;
            }
            catch (Exception ex)
            {
                LogMessage($"Error fetching subscription plans: {ex.Message}");
                // Exceptions come back with a prefixed message and InternalServerError as the
                // status code.
                return new ApiResponse<SubscriptionPlan[]>
                {
                    Success = false,
                    Error = $"Error fetching subscription plans: {ex.Message}",
                    StatusCode = System.Net.HttpStatusCode.InternalServerError
                };
            }
        }

        /// <summary>
        /// Helper method to get the price for a specific plan type
        /// </summary>
        public decimal GetPlanPrice(string planName)
        {
            // This is a fixed local table with no server call. Matching is case-insensitive
            // through ToLower, so "Pro" and "PRO" both give 39.99, and planName must not be null.
            // Elite and enterprise share 59.99, and any unlisted name falls to 14.99.
            switch (planName.ToLower())
            {
                case "basic":
                    return 24.99m;
                case "pro":
                    return 39.99m;
                case "elite":
                case "enterprise":
                    return 59.99m;
                default:
                    return 14.99m; // Trial/Default plan
            }
        }

        #endregion

        #region Context Document Upload

        /// <summary>
        /// Uploads a context document to the server
        /// </summary>
        public async Task<ApiResponse<object>> UploadContextDocumentAsync(string filePath, string documentType, string sessionId = null, MultipartFormDataContent customForm = null)
        {
            try
            {
                // When customForm is given, it is posted as is and filePath, documentType and
                // sessionId are ignored, and the caller keeps ownership of it. Otherwise a new
                // form is built and disposed here through ownForm, which is null for a custom form
                // and so disposes nothing.
                var form = customForm ?? new MultipartFormDataContent();
                using var ownForm = customForm == null ? form : null;
                
                // Only process the file if we're not using a custom form
                if (customForm == null)
                {
                    // The whole file is read into memory. A missing or unreadable file throws and
                    // ends in the catch as a failed response.
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(filePath));

                    // Set correct content type based on file extension
                    var extension = Path.GetExtension(filePath).ToLower();
                    string contentType;

                    // The extension is lower-cased, so ".PDF" maps to application/pdf. Any
                    // unlisted or missing extension gets application/octet-stream.
                    switch (extension)
                    {
                        case ".docx":
                            contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                            break;
                        case ".pdf":
                            contentType = "application/pdf";
                            break;
                        case ".txt":
                            contentType = "text/plain";
                            break;
                        default:
                            contentType = "application/octet-stream";
                            break;
                    }

                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                    // The form fields are file (named after the original file), type and, only
                    // when non-empty, sessionId.
                    form.Add(fileContent, "file", Path.GetFileName(filePath));
                    form.Add(new StringContent(documentType), "type");
                    
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        form.Add(new StringContent(sessionId), "sessionId");
                    }
                }

                // The request goes straight through _httpClient with an absolute URL instead of
                // PostAsync, so only the client's default headers go with it and no authentication
                // check runs first.
                using var response = await _httpClient.PostAsync(
                    $"{_baseUrl}/api/interview/context/upload", form);

                // The body is read on every status but used only in the error text, since a
                // successful upload returns no Data.
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = $"Upload failed: {response.StatusCode} - {content}",
                        StatusCode = response.StatusCode
                    };
                }

                return new ApiResponse<object>
                {
                    Success = true,
                    StatusCode = response.StatusCode
                };
            }
            catch (Exception ex)
            {
                // Any exception, including a file read failure, becomes a failed response with
                // InternalServerError as its status code.
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = ex.Message,
                    StatusCode = System.Net.HttpStatusCode.InternalServerError
                };
            }
        }

        /// <summary>
        /// Uploads a large document in chunks to handle very large documents
        /// </summary>
        public async Task<ApiResponse<object>> UploadContextDocumentChunkAsync(string content, string sessionId, int chunkIndex, int totalChunks)
        {
            try
            {
                // Each chunk is its own multipart POST to the same endpoint as whole-document
                // uploads. Sending the pieces in order and covering every index is left to the
                // caller.
                using var form = new MultipartFormDataContent();

                // Add content as a file
                var contentPart = new StringContent(content);
                // The part's file name carries the index, so chunk 2 is sent as
                // resume_chunk_2.txt.
                form.Add(contentPart, "file", $"resume_chunk_{chunkIndex}.txt");

                // Add metadata
                form.Add(new StringContent(sessionId), "sessionId");
                form.Add(new StringContent("resume"), "type"); // Document type is always resume
                form.Add(new StringContent($"{chunkIndex}"), "chunkIndex");
                // The index and the total are sent as decimal strings, for example "2" and "5" for
                // the third of five chunks if counting starts at zero.
                form.Add(new StringContent($"{totalChunks}"), "totalChunks");

                // Send the request
                var response = await _httpClient.PostAsync(
                    $"{_baseUrl}/api/interview/context/upload", form);

                // As with whole-document uploads, the body is used only to build the error
                // message.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new ApiResponse<object>
                    {
                        Success = false,
                        Error = $"Upload failed: {response.StatusCode} - {responseContent}",
                        StatusCode = response.StatusCode
                    };
                }

                return new ApiResponse<object>
                {
                    Success = true,
                    StatusCode = response.StatusCode
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<object>
                {
                    Success = false,
                    Error = $"Error uploading document chunk: {ex.Message}",
                    StatusCode = System.Net.HttpStatusCode.InternalServerError
                };
            }
        }
        #endregion

        #region Embedding Methods

        /// <summary>
        /// Uploads an embedding to the server
        /// </summary>
        public async Task<ApiResponse<EmbeddingUploadResponse>> UploadEmbeddingAsync(EmbeddingData embeddingData)
        {
            // Builds a flat snake_case payload from embeddingData. The vector, original text,
            // type, chunk position and dimension are copied as is, model is fixed to
            // local-embedding, and a null DocumentName becomes document.txt. The nested
            // qa_metadata repeats the model name with embedding version 1.0.
            try
            {
                // Prepare the request with a flat structure
                var requestData = new
                {
                    vector = embeddingData.Embedding,
                    content = embeddingData.OriginalText,
                    document_type = embeddingData.DocumentType,
                    chunk_index = embeddingData.ChunkIndex,
                    total_chunks = embeddingData.TotalChunks,
                    embedding_dimension = embeddingData.EmbeddingDimension,
                    model = "local-embedding",
                    document_name = embeddingData.DocumentName ?? "document.txt",
                    qa_metadata = new { model = "local-embedding", embedding_version = 1.0 }
                };

                // Log detailed information for debugging
                LogMessage($"Uploading embedding chunk {embeddingData.ChunkIndex} of {embeddingData.TotalChunks} to server endpoint");
                // Only a placeholder string goes to LogRequest, so neither the vector nor the text
                // is written to the log.
                LogRequest("POST", "/api/interview/embedding/upload", "Embedding data");

                // Make the API call
                var response = await PostAsync<EmbeddingUploadResponse>("/api/interview/embedding/upload", requestData);

                LogResponse("/api/interview/embedding/upload", response);

                return response;
            }
            catch (Exception ex)
            {
                // A null embeddingData fails while the payload is built and also ends here,
                // returned as a failed response with InternalServerError.
                LogMessage($"Error uploading embedding: {ex.Message}");
                return new ApiResponse<EmbeddingUploadResponse>
                {
                    Success = false,
                    Error = $"Error uploading embedding: {ex.Message}",
                    StatusCode = System.Net.HttpStatusCode.InternalServerError
                };
            }
        }

        #endregion
    }
}
