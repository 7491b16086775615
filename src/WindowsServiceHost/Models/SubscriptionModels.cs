using System;

namespace BraroRix.Models
{
    public class SubscriptionPlan
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; }
        public string Description { get; set; }
        public string[] Features { get; set; }
        public string BillingFrequency { get; set; }
        public string IntervalDisplay { get; set; }
        public string Interval { get; set; }
        public int IntervalCount { get; set; }
        public PlanVersion[] Versions { get; set; }
        public string StripePriceId { get; set; }
    }

    public class PlanVersion
    {
        public int VersionNumber { get; set; }
        public string BillingFrequency { get; set; }
        public string IntervalDisplay { get; set; }
        public string Interval { get; set; }
        public int IntervalCount { get; set; }
    }

    public class SubscriptionStatusResponse
    {
        public bool IsActive { get; set; }
        public string PlanId { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool DemoEnabled { get; set; }
        public bool HasUsedDemoSession { get; set; }
        public bool? IsDeviceEligibleForDemo { get; set; }
    }

    public class CheckoutSessionResponse
    {
        public string Url { get; set; }
        public string SessionId { get; set; }
    }

    public class StripeConfigResponse
    {
        public string PublishableKey { get; set; }
    }

    public class SetupIntentResponse
    {
        public string ClientSecret { get; set; }
    }

    public class PaymentResponse
    {
        public bool RequiresAction { get; set; }
        public string SubscriptionId { get; set; }
    }

    public class CardVerificationResponse
    {
        public bool HasValidCard { get; set; }
    }

    public class SetupCardForDemoResponse
    {
        public string CheckoutUrl { get; set; }
        public string SessionId { get; set; }
    }

    public class CardSetupStatusResponse
    {
        public bool CardAdded { get; set; }
    }

    public class DisableAutoRenewalResponse
    {
        public string Message { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
