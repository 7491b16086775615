using System.Collections.Generic;
using System.Linq;
using BraroRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroRix.Tests
{
    public class ContextSizeManagerTests
    {
        private readonly ContextSizeManager _manager = ContextSizeManager.Instance;

        private static string Words(int count, string word = "word") => string.Join(" ", Enumerable.Repeat(word, count));

        [Fact]
        public void EstimateTokenCount_CountsWordsSymbolsAndSpaces()
        {
            Assert.Equal(0, _manager.EstimateTokenCount((string)null));
            // 4 words, 2 symbols (/2 = 1), 3 spaces (/4 = 0)
            Assert.Equal(5, _manager.EstimateTokenCount("Hello,   big  world! again"));
            Assert.Equal(_manager.EstimateTokenCount("{\"a\":\"b c\"}"), _manager.EstimateTokenCount(new JObject { ["a"] = "b c" }));
        }

        [Fact]
        public void OptimizeContext_KeepsCriticalSectionsAndTrimsHistoryFromNewest()
        {
            var history = new JArray(Enumerable.Range(0, 20).Select(i => new JObject
            {
                ["type"] = i % 2 == 0 ? "question" : "answer",
                ["timestamp"] = $"2026-12-10T10:{i:00}:00Z",
                ["content"] = $"entry{i} " + Words(100)
            }));
            var context = new JObject
            {
                ["sessionId"] = "session-1",
                ["interviewContext"] = "Backend developer at Contoso",
                ["conversationHistory"] = history
            };

            var optimized = Assert.IsType<Dictionary<string, object>>(_manager.OptimizeContext(context, 3000));

            Assert.Equal("session-1", optimized["sessionId"].ToString());
            Assert.Equal("Backend developer at Contoso", optimized["interviewContext"].ToString());
            var kept = Assert.IsType<List<object>>(optimized["conversationHistory"]);
            Assert.InRange(kept.Count, 2, 19);
            Assert.Same(history.Last, kept.Last());
            // Whole entries are the newest ones, in order; only the oldest kept one may be truncated
            var whole = kept.OfType<JObject>().ToList();
            Assert.Equal(history.Skip(20 - whole.Count), whole);
            Assert.True(whole.Sum(e => _manager.EstimateTokenCount(e)) <= 3000 - ContextSizeManager.TokenLimits.RESERVED_OUTPUT);
            if (kept.First() is Dictionary<string, object> truncated)
            {
                Assert.EndsWith("...", (string)truncated["content"]);
            }

            Assert.Null(_manager.OptimizeContext(null));
        }

        [Fact]
        public void ValidateContextSize_UsesTheModelsLimitLessTheSafetyBuffer()
        {
            var context = new JObject { ["conversationHistory"] = Words(7000) };

            Assert.False(_manager.ValidateContextSize(context, "gpt-4"));
            Assert.False(_manager.ValidateContextSize(context, "unknown-model"));
            Assert.True(_manager.ValidateContextSize(context, "gpt-3.5-turbo"));
            Assert.True(_manager.ValidateContextSize(context, "Claude-3-Opus"));
        }

        [Fact]
        public void GetContextSizeStats_ListsSectionsLargestFirstWithRecommendations()
        {
            var stats = JObject.FromObject(_manager.GetContextSizeStats(new
            {
                sessionId = "session-1",
                interviewContext = Words(1500),
                conversationHistory = new[] { Words(8000) }
            }));

            var sections = (JArray)stats["sections"];
            Assert.Equal(new[] { "conversationHistory", "interviewContext", "sessionId" }, sections.Select(s => (string)s["name"]));
            Assert.Equal(sections.Sum(s => (int)s["tokens"]), (int)stats["totalTokens"]);
            var recommendations = stats["recommendations"].ToObject<string[]>();
            Assert.Contains(recommendations, r => r.Contains("exceeds recommended limit"));
            Assert.Contains(recommendations, r => r.StartsWith("Consider truncating conversationHistory"));
            Assert.Contains(recommendations, r => r.StartsWith("Consider truncating interviewContext"));
            Assert.DoesNotContain(recommendations, r => r.Contains("GPT-3.5"));

            Assert.Equal(0, (int)JObject.FromObject(_manager.GetContextSizeStats(null))["totalTokens"]);
        }
    }
}
