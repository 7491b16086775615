using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BraroRix.Models;
using BraroRix.Services;
using Xunit;

namespace BraroRix.Tests
{
    public class ProxyClientTests
    {
        private static readonly List<ConversationMessage> History = new List<ConversationMessage>
        {
            new ConversationMessage { Role = "Interviewer", Content = "Tell me about yourself." },
            new ConversationMessage { Role = "Interviewee", Content = "I build backend services." },
            new ConversationMessage { Role = "Interviewer", Content = "How would you design a rate limiter?" }
        };

        [Fact]
        public async Task SignIn_KeepsTheTokenUntilASignInElsewhereInvalidatesIt()
        {
            var client = StandIn.Client;
            (await StandIn.Http.PostAsync("/test/reset", null)).EnsureSuccessStatusCode();

            var wrongPassword = await client.LoginAsync(StandIn.Email, "not-the-password");
            Assert.False(wrongPassword.Success);
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
            Assert.Equal("INVALID_CREDENTIALS", wrongPassword.Error);
            Assert.Equal("SOCIAL_AUTH_USER", (await client.LoginAsync("google.user@example.com", "any")).Error);

            var login = await client.LoginAsync(StandIn.Email, StandIn.Password);
            Assert.True(login.Success);
            Assert.True(client.IsAuthenticated);
            Assert.True((await client.GetSubscriptionStatusAsync(forceRefresh: true)).Success);

            // The same account signs in on another device
            (await StandIn.Http.PostAsJsonAsync("/api/auth/login", new { email = StandIn.Email, password = StandIn.Password })).EnsureSuccessStatusCode();
            var invalidated = await client.GetSubscriptionStatusAsync(forceRefresh: true);
            Assert.False(invalidated.Success);
            Assert.Equal(HttpStatusCode.Unauthorized, invalidated.StatusCode);
            Assert.Contains("logged in from another device", invalidated.Error);

            client.ClearAuthToken();
            Assert.False(client.IsAuthenticated);
            var signedOut = await client.StartDemoSessionAsync();
            Assert.False(signedOut.Success);
            Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
        }

        [Theory]
        [InlineData("candidate@example.com", null)]
        [InlineData("nobody@example.com", "USER_NOT_FOUND")]
        [InlineData("google.user@example.com", "SOCIAL_AUTH_USER")]
        [InlineData("unverified@example.com", "EMAIL_NOT_VERIFIED")]
        public async Task ForgotPassword_ReturnsTheServersErrorForTheResetPage(string email, string? expectedError)
        {
            var response = await StandIn.Client.ForgotPasswordAsync(email);

            Assert.Equal(expectedError == null, response.Success);
            Assert.Equal(expectedError, response.Error);
        }

        [Fact]
        public async Task Subscription_CheckoutActivatesThePlanOnlyOncePaid()
        {
            var client = await StandIn.SignedInAsync();
            var stripe = new StripeService();

            var plans = await client.GetSubscriptionPlansAsync(forceRefresh: true);
            Assert.Equal(new[] { "Starter", "Pro", "Elite" }, plans.Data.Select(p => p.Name));
            Assert.All(plans.Data, p => Assert.True(p.IsActive && p.Price > 0));
            Assert.Same(plans.Data, (await client.GetSubscriptionPlansAsync()).Data);
            Assert.NotSame(plans.Data, (await client.GetSubscriptionPlansAsync(forceRefresh: true)).Data);

            var before = await stripe.GetSubscriptionStatusAsync();
            Assert.True(before.Success);
            Assert.False(before.IsActive);
            Assert.False(await client.HasActiveSubscriptionAsync());

            Assert.Equal("PLAN_NOT_FOUND", (await stripe.CreateCheckoutSessionAsync("Platinum")).Error);
            var checkout = await stripe.CreateCheckoutSessionAsync("Pro");
            Assert.True(checkout.Success, checkout.Error);
            Assert.StartsWith(StandIn.Url + "/checkout/", checkout.CheckoutUrl);
            Assert.False((await client.GetSubscriptionStatusAsync(forceRefresh: true)).Data.IsActive);

            await StandIn.CompleteSessionAsync(checkout.CheckoutUrl.Split('/').Last());
            Assert.False(await client.HasActiveSubscriptionAsync()); // still the cached status
            client.ClearSubscriptionCache();
            Assert.True(await client.HasActiveSubscriptionAsync());
            var after = await stripe.GetSubscriptionStatusAsync();
            Assert.Equal("Pro", after.PlanId);
            Assert.True(after.ExpiresAt > DateTime.UtcNow);

            Assert.Equal("ALREADY_SUBSCRIBED", (await stripe.CreateCheckoutSessionAsync("Elite")).Error);
            var renewal = await client.DisableAutoRenewalAsync();
            Assert.True(renewal.Success, renewal.Error);
            Assert.Contains("Pro", renewal.Data.Message);
        }

        [Fact]
        public async Task Payments_AnswerUnpaidAndStripeServiceStopsBeforeStripe()
        {
            var client = await StandIn.SignedInAsync();

            Assert.StartsWith("pk_test_", (await client.GetStripeConfigAsync()).Data.PublishableKey);
            Assert.Contains("_secret_", (await client.CreateSetupIntentAsync("Pro")).Data.ClientSecret);
            var subscription = await client.CreateSubscriptionAsync("Pro", "pm_card_visa");
            Assert.False(subscription.Success);
            Assert.Equal(HttpStatusCode.PaymentRequired, subscription.StatusCode);
            Assert.Equal("NO_ACTIVE_SUBSCRIPTION", (await client.DisableAutoRenewalAsync()).Error);

            var stripe = new StripeService();
            var nextYear = DateTime.Now.Year + 1;
            await Assert.ThrowsAsync<ArgumentException>(() => stripe.ProcessPaymentAsync(" ", 12, nextYear, "123", "Pro"));
            await Assert.ThrowsAsync<ArgumentException>(() => stripe.ProcessPaymentAsync("4242424242424242", 13, nextYear, "123", "Pro"));
            await Assert.ThrowsAsync<ArgumentException>(() => stripe.ProcessPaymentAsync("4242424242424242", 12, DateTime.Now.Year - 1, "123", "Pro"));
            var failedSetup = await stripe.ProcessPaymentAsync("4242424242424242", 12, nextYear, "123", "Platinum");
            Assert.False(failedSetup.Success);
            Assert.Equal("PLAN_NOT_FOUND", failedSetup.Error);
            Assert.Equal(254.99m, stripe.GetPlanPrice("yearly"));
        }

        [Fact]
        public async Task DemoCard_IsOnFileOnlyAfterTheSetupPageIsCompleted()
        {
            var client = await StandIn.SignedInAsync();

            var card = await client.CheckCardVerificationAsync();
            Assert.True(card.Success, card.Error);
            Assert.False(card.Data.HasValidCard);
            Assert.Equal("CARD_REQUIRED", (await client.StartDemoSessionAsync()).Error);

            var setup = await client.SetupCardForDemoAsync();
            Assert.StartsWith(StandIn.Url + "/checkout/", setup.Data.CheckoutUrl);
            Assert.False((await client.CheckCardSetupStatusAsync(setup.Data.SessionId)).Data.CardAdded);
            Assert.Equal("SETUP_SESSION_NOT_FOUND", (await client.CheckCardSetupStatusAsync("cs_unknown")).Error);

            await StandIn.CompleteSessionAsync(setup.Data.SessionId);
            Assert.True((await client.CheckCardSetupStatusAsync(setup.Data.SessionId)).Data.CardAdded);
            Assert.True((await client.CheckCardVerificationAsync()).Data.HasValidCard);
        }

        [Fact]
        public async Task DemoSession_StartsRestartsWithItsDocumentsAndEnds()
        {
            var client = await StandIn.InDemoSessionAsync();

            var status = await client.GetDemoStatusAsync();
            Assert.True(status.Success, status.Error);
            Assert.InRange(status.Data.RemainingMinutes, 9, 10);

            var resume = Path.Combine(Path.GetTempPath(), $"resume-{Guid.NewGuid():N}.txt");
            File.WriteAllText(resume, "Backend developer, 8 years of C#.");
            try
            {
                var sessionId = (await client.RestartSessionAsync()).Data.SessionId;
                Assert.True((await client.UploadContextDocumentAsync(resume, "resume", sessionId)).Success);
                var restarted = await client.RestartSessionAsync();
                Assert.True(restarted.Success, restarted.Error);
                Assert.NotEqual(sessionId, restarted.Data.SessionId);
                Assert.True(restarted.Data.DocumentsPreserved);
                Assert.Equal(new[] { "resume" }, restarted.Data.DocumentTypes);
            }
            finally
            {
                File.Delete(resume);
            }

            Assert.True((await client.GetDemoStatusAsync()).Success);
            Assert.True((await client.EndDemoSessionAsync()).Success);
            Assert.Equal("No active demo session", (await client.GetDemoStatusAsync()).Error);
            Assert.Equal("No active demo session to end", (await client.EndDemoSessionAsync()).Error);
            Assert.Equal("No active session to restart", (await client.RestartSessionAsync()).Error);
            Assert.Equal("DEMO_ALREADY_USED", (await client.StartDemoSessionAsync()).Error);
        }

        [Fact]
        public async Task Uploads_SendChunksAndEmbeddingsOfTheRightDimension()
        {
            var client = await StandIn.SignedInAsync();

            Assert.True((await client.UploadContextDocumentChunkAsync("First part of the resume", "sess_upload", 0, 2)).Success);
            Assert.False((await client.UploadContextDocumentAsync(Path.Combine(Path.GetTempPath(), "missing-resume.pdf"), "resume", "sess_upload")).Success);

            var embedding = new EmbeddingData
            {
                Embedding = new[] { 0.1f, 0.2f, 0.3f },
                OriginalText = "8 years of C#",
                DocumentType = "resume",
                ChunkIndex = 0,
                TotalChunks = 1,
                EmbeddingDimension = 3
            };
            Assert.True((await client.UploadEmbeddingAsync(embedding)).Success);
            embedding.EmbeddingDimension = 384;
            var mismatch = await client.UploadEmbeddingAsync(embedding);
            Assert.False(mismatch.Success);
            Assert.Equal("EMBEDDING_DIMENSION_MISMATCH", mismatch.Error);
        }

        [Fact]
        public async Task WhatToSay_ChecksItsArgumentsBeforeCallingTheServer()
        {
            var client = await StandIn.SignedInAsync();

            Assert.Equal("Either conversation history or screenshots must be provided", (await client.GetWhatToSayAsync(position: "Engineer", company: "Contoso")).Error);
            Assert.Equal("Position is required", (await client.GetWhatToSayAsync(History, company: "Contoso")).Error);
            Assert.Equal("Company is required", (await client.GetWhatToSayAsync(History, position: "Engineer")).Error);
        }

        [Fact]
        public async Task WhatToSay_StreamsTheSuggestionThroughTheCallbacks()
        {
            var client = await StandIn.SignedInAsync();
            var chunks = new List<string>();
            string metadataQuestion = null;
            var completions = 0;

            var response = await client.GetWhatToSayAsync(History, position: "Backend Engineer", company: "Contoso",
                onChunk: chunks.Add,
                onMetadata: (question, type) => metadataQuestion = question,
                onComplete: (skipped, hadRag, time, hash, hadImage, reason) => completions++);

            Assert.True(response.Success, response.Error);
            Assert.True(chunks.Count > 1);
            Assert.Equal(string.Concat(chunks), response.Data.Suggestion);
            Assert.Equal(History.Last().Content, metadataQuestion);
            Assert.Equal(History.Last().Content, response.Data.DetectedQuestion);
            Assert.Equal(1, completions);
            Assert.False(response.Data.HadImage);

            var screenshot = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
            var withImage = await client.GetWhatToSayAsync(screenshots: new List<byte[]> { screenshot }, position: "Backend Engineer", company: "Contoso");
            Assert.True(withImage.Data.HadImage);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(screenshot)).ToLowerInvariant(), withImage.Data.ImageHash);
        }

        [Fact]
        public async Task Clarification_QuestionsFromWhatToSayAreResolvedWithTheAnswers()
        {
            var client = await StandIn.SignedInAsync();
            List<string> asked = null;
            string askedId = null;

            var whatToSay = await client.GetWhatToSayAsync(History, position: "Backend Engineer", company: "Contoso", needsClarification: true,
                onClarify: (questions, id, question, type) => { asked = questions; askedId = id; });

            Assert.True(whatToSay.Data.Clarify);
            Assert.Equal(3, asked.Count);
            Assert.Equal(whatToSay.Data.QuestionId, askedId);

            var answers = new List<ClarificationAnswer> { new ClarificationAnswer { QuestionId = askedId, Answer = "About 1000 requests per second" } };
            Assert.Equal("Session ID is required for clarification resolution", (await client.ResolveClarificationAsync("", answers, useStreaming: false)).Error);
            var resolved = await client.ResolveClarificationAsync("sess_clarify", answers, useStreaming: false, conversationHistory: History);
            Assert.True(resolved.Success, resolved.Error);
            Assert.Contains("1000 requests per second", resolved.Data.Answer);
            Assert.Equal(History.Last().Content, resolved.Data.OriginalQuestion);
        }

        [Fact]
        public async Task DirectClarify_NeedsASessionAndCountsDownTheRequestsLeft()
        {
            var client = await StandIn.InDemoSessionAsync();

            Assert.Equal("Must provide either conversation history or an image", (await client.GetDirectClarifyingQuestionsAsync()).Error);
            var first = await client.GetDirectClarifyingQuestionsAsync(History);
            Assert.True(first.Success, first.Error);
            Assert.Equal(3, first.Data.Questions.Count);
            var second = await client.GetDirectClarifyingQuestionsAsync(imageBytes: new byte[] { 1, 2, 3 });
            Assert.Equal(first.Data.RemainingRequests - 1, second.Data.RemainingRequests);

            await client.EndDemoSessionAsync();
            Assert.Equal("No active interview session", (await client.GetDirectClarifyingQuestionsAsync(History)).Error);
        }
    }
}
