using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using BraroRix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroRix.Services
{
    /// <summary>
    /// Client for communicating with the BraroRix server: the core part with the HTTP plumbing, sign-in, logging and events
    /// </summary>
    public partial class ProxyClient
    {
        private static readonly Lazy<ProxyClient> _instance = new Lazy<ProxyClient>(() => new ProxyClient());
        public static ProxyClient Instance => _instance.Value;

        /// <summary>
        /// The installer's download address on the same server
        /// </summary>
        private static readonly string INSTALLER_URL = AppConfig.ApiBaseUrl + "/download/installer";

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private string? _authToken;
        private string? _sessionId;
        private bool _isDemoMode;
        private bool _isDemoSession;
        private int? _demoTokenLimit;
        private string? _demoInstructions;
        private DateTime? _demoExpiresAt;
        private SubscriptionStatusResponse? _cachedSubscriptionStatus;
        private DateTime _subscriptionCacheExpiry = DateTime.MinValue;
        private SubscriptionPlan[]? _cachedSubscriptionPlans;
        private DateTime _plansCacheExpiry = DateTime.MinValue;

        public event Action<string>? OnChunkReceived;
        public event Action<string>? OnStreamingComplete;
        public event Action<string>? OnStreamingError;
        public event Action<ClarifyingQuestion>? OnClarifyingQuestionReceived;
        public event Action<string, string>? OnClarifyingQuestionMetadata;
        public event Action<string>? OnClarificationChunkReceived;
        public event Action<string>? OnClarificationStreamingComplete;
        public event Action<string>? OnClarificationStreamingError;

        private ProxyClient()
        {
            _baseUrl = AppConfig.ApiBaseUrl;
            _httpClient = new HttpClient();
            var version = VersionService.Instance.GetCurrentVersion();
            _httpClient.DefaultRequestHeaders.Add("X-App-Version", version);
            _httpClient.DefaultRequestHeaders.Add("X-Client-Version", version);
        }

        public bool IsAuthenticated => !string.IsNullOrEmpty(_authToken);

        public bool IsDemoMode => _isDemoMode;

        public void SetDemoMode(bool isDemoMode)
        {
            _isDemoMode = isDemoMode;
            LogMessage($"Demo mode set to {isDemoMode}");
        }

        private Task EnsureAuthenticatedAsync()
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                throw new UnauthorizedAccessException("Not signed in. Please log in first.");
            }
            return Task.CompletedTask;
        }

        public void ClearAuthToken()
        {
            _authToken = null;
            _httpClient.DefaultRequestHeaders.Authorization = null;
            ClearSubscriptionCache();
            LogMessage("Auth token cleared");
        }

        public async Task<ApiResponse<LoginResponse>> LoginAsync(string email, string password)
        {
            LogMessage($"Signing in as {email}");
            var response = await PostAsync<LoginResponse>("/api/auth/login", new { email, password });
            if (response.Success && !string.IsNullOrEmpty(response.Data?.Token))
            {
                _authToken = response.Data.Token;
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                ClearSubscriptionCache();
                LogMessage("Signed in successfully");
            }
            return response;
        }

        public async Task<ApiResponse<object>> ForgotPasswordAsync(string email)
        {
            LogMessage($"Requesting password reset for {email}");
            return await PostAsync<object>("/api/auth/forgot-password", new { email });
        }

        private async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object data)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_baseUrl + endpoint, content);
                return await ProcessResponseAsync<T>(response);
            }
            catch (Exception ex)
            {
                LogMessage($"Exception in POST {endpoint}: {ex.Message}");
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        private async Task<ApiResponse<T>> ProcessResponseAsync<T>(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            var result = new ApiResponse<T> { StatusCode = response.StatusCode, RawContent = content };

            JObject? envelope = null;
            try
            {
                envelope = JsonConvert.DeserializeObject(content) as JObject;
            }
            catch (JsonException)
            {
                // Not JSON, such as an HTML error page: the raw body becomes the error
            }

            var error = envelope?.Value<string>("error") ?? envelope?.Value<string>("message");
            if (response.IsSuccessStatusCode && envelope != null)
            {
                result.Success = envelope["success"]?.Value<bool>() ?? true;
                var data = envelope["data"];
                if (data != null && data.Type != JTokenType.Null)
                {
                    result.Data = data.ToObject<T>();
                }
                if (!result.Success)
                {
                    result.Error = error ?? content;
                }
            }
            else
            {
                result.Success = false;
                result.Error = error ?? content;
            }

            return result;
        }

        private void LogMessage(string message)
        {
            Debug.WriteLine($"[ProxyClient {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        private void LogStreamingMessage(string message)
        {
            LogMessage(message);
        }

        private void LogRequest(string method, string endpoint, object? data = null)
        {
            LogMessage(data == null ? $"{method} {endpoint}" : $"{method} {endpoint} {JsonConvert.SerializeObject(data)}");
        }

        private void LogResponse<T>(string endpoint, ApiResponse<T> response)
        {
            LogMessage($"Response from {endpoint}: Success={response.Success}, Status={response.StatusCode}, Error={response.Error ?? "(none)"}");
        }
    }
}
