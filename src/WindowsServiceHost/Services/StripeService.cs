/*
 * Takes card payments and reports subscription state. It combines server calls made through a
 * shared proxy client with direct Stripe API calls. Card details become a Stripe payment method,
 * created with a client built from a publishable key that the server supplies. The server then
 * creates the subscription against that payment method. The Stripe client and key are cached in
 * fields, so later payment and 3D Secure calls reuse them. Most failures come back as result
 * objects, while argument checks and unknown plan names throw.
 */
using Stripe;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.Cryptography;
using BraroRix.Models;

namespace BraroRix.Services
{
    public class StripeService
    {
        /// <summary>
        /// All server requests go through this client, which the constructor takes from
        /// ProxyClient.Instance.
        /// </summary>
        private readonly ProxyClient _proxyClient;
        private const string LogPrefix = "[StripeService] ";
        /// <summary>
        /// Null until a publishable key is known; set lazily by ProcessPaymentAsync or
        /// InitializeStripeConfig and read as-is by Confirm3DSecurePaymentAsync.
        /// </summary>
        private StripeClient? _stripeClient;
        /// <summary>
        /// Kept apart from the client so that a later lazy build can skip the config request when
        /// the key is already cached.
        /// </summary>
        private string? _stripePublishableKey;

        public StripeService()
        {
            _proxyClient = ProxyClient.Instance;
        }

        private void LogDebug(string message)
        {
        }

        /// <summary>
        /// The client is built only when the key is non-empty; a failed response leaves both fields
        /// untouched. Unlike the public methods, exceptions here are rethrown after logging, so
        /// callers must handle them.
        /// </summary>
        private async Task InitializeStripeConfig()
        {
            try
            {
                var configResponse = await _proxyClient.GetStripeConfigAsync();
                if (configResponse.Success && configResponse.Data != null)
                {
                    _stripePublishableKey = configResponse.Data.PublishableKey;
                    if (!string.IsNullOrEmpty(_stripePublishableKey))
                    {
                        _stripeClient = new StripeClient(_stripePublishableKey);
                        LogDebug("Stripe client initialized with publishable key");
                    }
                    else
                    {
                        LogDebug("Warning: Received empty publishable key");
                    }
                }
                else
                {
                    LogDebug("Failed to get Stripe config: " + configResponse.Error);
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error initializing Stripe config: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// The argument checks run before the try block, so their ArgumentExceptions reach the
        /// caller instead of becoming a PaymentResult. The steps run in order: setup intent on the
        /// server, Stripe client, payment method, then subscription on the server.
        /// </summary>
        public async Task<PaymentResult> ProcessPaymentAsync(
            string cardNumber, 
            int expiryMonth, 
            int expiryYear, 
            string cvc,
            string planId)
        {
            LogDebug($"Starting payment processing for plan: {planId}");

            if (string.IsNullOrWhiteSpace(cardNumber))
                throw new ArgumentException("Card number is required", nameof(cardNumber));
            if (string.IsNullOrWhiteSpace(cvc))
                throw new ArgumentException("CVC is required", nameof(cvc));
            if (string.IsNullOrWhiteSpace(planId))
                throw new ArgumentException("Plan ID is required", nameof(planId));
            if (expiryMonth < 1 || expiryMonth > 12)
                throw new ArgumentException("Invalid expiry month", nameof(expiryMonth));
            // Only the year is compared with the local clock, so an expiry of month 3 in the
            // current year passes this check even later in that year.
            if (expiryYear < DateTime.Now.Year)
                throw new ArgumentException("Card has expired", nameof(expiryYear));

            try
            {
                // Create setup intent
                var setupIntentResponse = await _proxyClient.CreateSetupIntentAsync(planId);

                // A successful response with null Data also counts as failure; a null Error falls
                // back to a generic message.
                if (!setupIntentResponse.Success || setupIntentResponse.Data == null)
                {
                    LogDebug($"Failed to create setup intent: {setupIntentResponse.Error}");
                    return new PaymentResult
                    {
                        Success = false,
                        Error = setupIntentResponse.Error ?? "Failed to initialize payment"
                    };
                }

                var clientSecret = setupIntentResponse.Data.ClientSecret;
                
                // Initialize Stripe client if needed
                if (_stripeClient == null)
                {
                    // When a key is already cached but no client exists yet, the config request is
                    // skipped and the cached key is used directly.
                    if (string.IsNullOrEmpty(_stripePublishableKey))
                    {
                        var configResponse = await _proxyClient.GetStripeConfigAsync();
                        if (configResponse.Success && configResponse.Data != null)
                        {
                            _stripePublishableKey = configResponse.Data.PublishableKey;
                        }
                        else
                        {
                            // A config failure ends the payment with a fixed message rather than
                            // the server's error text.
                            LogDebug("Failed to get Stripe publishable key: " + configResponse.Error);
                            return new PaymentResult
                            {
                                Success = false,
                                Error = "Payment system configuration error"
                            };
                        }
                    }
                    
                    _stripeClient = new StripeClient(_stripePublishableKey);
                }

                // Create payment method with the publishable key
                var paymentMethodService = new PaymentMethodService(_stripeClient);
                var paymentMethodOptions = new PaymentMethodCreateOptions
                {
                    Type = "card",
                    Card = new PaymentMethodCardOptions
                    {
                        Number = cardNumber,
                        ExpMonth = expiryMonth,
                        ExpYear = expiryYear,
                        Cvc = cvc
                    }
                };

                // This call sends the card details to Stripe. Any Stripe error surfaces as an
                // exception, which the catch below turns into a failed result. The returned Id is
                // what the server receives next.
                var paymentMethod = await paymentMethodService.CreateAsync(paymentMethodOptions);

                // Create subscription through server
                var subscriptionResponse = await _proxyClient.CreateSubscriptionAsync(planId, paymentMethod.Id);

                // Error is passed through without a fallback, so it can be null on this path.
                if (!subscriptionResponse.Success)
                {
                    return new PaymentResult
                    {
                        Success = false,
                        Error = subscriptionResponse.Error
                    };
                }

                // Any authentication challenge is reported as a failure with a fixed message; the
                // subscription Id is not returned in that case.
                if (subscriptionResponse.Data.RequiresAction)
                {
                    return new PaymentResult
                    {
                        Success = false,
                        Error = "3D Secure authentication required"
                    };
                }

                // SessionId carries the server's subscription Id here, not a Stripe checkout
                // session Id.
                return new PaymentResult
                {
                    Success = true,
                    SessionId = subscriptionResponse.Data.SubscriptionId
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the caller sees only its message
                // behind a prefix.
                LogDebug($"Exception during payment processing: {ex}");
                return new PaymentResult
                {
                    Success = false,
                    Error = $"Payment processing failed: {ex.Message}"
                };
            }
        }

        public async Task<SubscriptionStatusResult> GetSubscriptionStatusAsync()
        {
            try
            {
                LogDebug("Fetching subscription status...");
                
                var response = await _proxyClient.GetSubscriptionStatusAsync(false);

                // Only IsActive, PlanId and ExpiresAt are copied; a successful response with null
                // Data takes the failure branch.
                if (response.Success && response.Data != null)
                {
                    return new SubscriptionStatusResult
                    {
                        Success = true,
                        IsActive = response.Data.IsActive,
                        PlanId = response.Data.PlanId,
                        ExpiresAt = response.Data.ExpiresAt
                    };
                }
                else
                {
                    LogDebug($"Failed to fetch subscription status: {response.Error}");
                    return new SubscriptionStatusResult
                    {
                        Success = false,
                        Error = response.Error ?? "Failed to fetch subscription status"
                    };
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error getting subscription status: {ex.Message}");
                return new SubscriptionStatusResult
                {
                    Success = false,
                    Error = $"Failed to get subscription status: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// The given client secret is used as the identifier passed to GetAsync. Only the exact
        /// status "succeeded" counts as success; any other status, such as "requires_action", is
        /// returned in the error text.
        /// </summary>
        public async Task<PaymentResult> Confirm3DSecurePaymentAsync(string clientSecret)
        {
            try
            {
                var setupIntentService = new SetupIntentService(_stripeClient);
                var setupIntent = await setupIntentService.GetAsync(clientSecret);

                if (setupIntent.Status == "succeeded")
                {
                    // On success, SessionId holds the setup intent Id rather than a subscription
                    // Id.
                    return new PaymentResult
                    {
                        Success = true,
                        SessionId = setupIntent.Id
                    };
                }

                return new PaymentResult
                {
                    Success = false,
                    Error = $"Setup intent failed with status: {setupIntent.Status}"
                };
            }
            catch (Exception ex)
            {
                LogDebug($"Error confirming 3D Secure payment: {ex.Message}");
                return new PaymentResult
                {
                    Success = false,
                    Error = $"3D Secure confirmation failed: {ex.Message}"
                };
            }
        }

        public async Task<PaymentResult> CreateCheckoutSessionAsync(string planName)
        {
            try
            {
                LogDebug($"Creating checkout session for plan: {planName}");
                
                var response = await _proxyClient.CreateCheckoutSessionAsync(planName);
                
                // A successful response whose Url is null or empty falls through to the failure
                // path below, with the server's Error or a default message.
                if (response.Success)
                {
                    if (!string.IsNullOrEmpty(response.Data?.Url))
                    {
                        LogDebug("Checkout session created successfully");
                        return new PaymentResult
                        {
                            Success = true,
                            CheckoutUrl = response.Data.Url
                        };
                    }
                }
                
                LogDebug($"Failed to create checkout session: {response.Error}");
                return new PaymentResult
                {
                    Success = false,
                    Error = response.Error ?? "Failed to create checkout session"
                };
            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, this one returns the bare exception message
                // without a prefix.
                LogDebug($"Error creating checkout session: {ex.Message}");
                return new PaymentResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Matching ignores case through ToLower, so "Monthly" maps to "monthly" and returns 29.99.
        /// A null name yields null from the conditional call, reaches the default arm and throws.
        /// </summary>
        public decimal GetPlanPrice(string planName) => planName?.ToLower() switch
        {
            "trial" => 0.00m,
            "monthly" => 29.99m,
            "yearly" => 254.99m,
            _ => throw new ArgumentException($"Unknown plan: {planName}")
        };

        /// <summary>
        /// CheckoutUrl is set only by CreateCheckoutSessionAsync. SessionId is set by
        /// ProcessPaymentAsync (subscription Id) and by Confirm3DSecurePaymentAsync (setup intent
        /// Id).
        /// </summary>
        public class PaymentResult
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? CheckoutUrl { get; set; }
            public string? SessionId { get; set; }
        }

        /// <summary>
        /// On failure only Success and Error are set, so IsActive stays false and PlanId and
        /// ExpiresAt stay null.
        /// </summary>
        public class SubscriptionStatusResult
        {
            public bool Success { get; set; }
            public bool IsActive { get; set; }
            public string? PlanId { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string? Error { get; set; }
        }
    }
}
