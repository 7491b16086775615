/*
 * Estimates the token size of text or JSON-serialisable objects and trims a loosely typed context
 * object to fit a token budget. Token counts come from a word and punctuation heuristic, and
 * objects are serialised to compact JSON before counting. OptimizeContext builds a new dictionary
 * in fixed tiers: session and interview data first, then recent questions and priority context,
 * then as much conversation history as the remaining budget allows, newest entries first.
 * GetContextSizeStats and ValidateContextSize reuse the same estimate to report per-section sizes
 * and to check a context against a named model's limit minus the reserved output. One lazily
 * created shared instance serves all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BraroRix.Services
{
    public class ContextSizeManager
    {
        /// <summary>
        /// Guards creation of the shared instance; it is static so it exists before any instance
        /// does.
        /// </summary>
        private static readonly object _lock = new object();
        private static ContextSizeManager _instance;

        public static ContextSizeManager Instance
        {
            get
            {
                // The first unlocked check keeps the common path lock-free once the instance
                // exists; the second check inside the lock stops two threads that both saw null
                // from each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ContextSizeManager();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Private so that Instance is the only way to obtain an object.
        /// </summary>
        private ContextSizeManager()
        {
        }

        public enum ContextPriority
        {
            Critical = 1,
            High = 2,
            Medium = 3,
            Low = 4
        }

        /// <summary>
        /// Context window sizes in tokens for the model names GetModelTokenLimit recognises.
        /// DEFAULT_CONTEXT is used for unknown names and as OptimizeContext's default budget, and
        /// RESERVED_OUTPUT is subtracted from each budget to leave room for the reply.
        /// </summary>
        public static class TokenLimits
        {
            public const int GPT4_TURBO = 128000;
            public const int GPT4 = 8192;
            public const int GPT35_TURBO = 16385;
            public const int CLAUDE_3_OPUS = 200000;
            public const int CLAUDE_3_SONNET = 200000;
            public const int CLAUDE_3_HAIKU = 200000;
            public const int DEFAULT_CONTEXT = 8000;
            public const int RESERVED_OUTPUT = 2000;
        }

        /// <summary>
        /// Approximates tokens as one per word, plus one per two punctuation characters, plus one
        /// per four spaces, using integer division. For example, "Hello, world!" has 2 words, 2
        /// punctuation marks (giving 1) and 1 space (giving 0), for a total of 3. Null or empty
        /// text gives 0.
        /// </summary>
        public int EstimateTokenCount(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // Collapsing every whitespace run to one space makes spaceCount count word gaps rather
            // than raw tabs or line breaks.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
            int wordCount =
                System.Text.RegularExpressions.Regex.Matches(text, @"\b\w+\b").Count;
            int specialCharCount =
                System.Text.RegularExpressions.Regex.Matches(text, @"[^\w\s]")
                    .Count;
            int spaceCount = text.Count(c => c == ' ');

            return wordCount + specialCharCount / 2 + spaceCount / 4;
        }

        /// <summary>
        /// Measures an object by its compact JSON form, so property names, quotes and braces count
        /// too; any serialisation failure is reported as 0 tokens rather than thrown.
        /// </summary>
        public int EstimateTokenCount(object obj)
        {
            if (obj == null)
            {
                return 0;
            }

            try
            {
                return EstimateTokenCount(JsonConvert.SerializeObject(obj, Formatting.None));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns a new dictionary holding only selected sections of the context, or the context
        /// itself if anything throws; null gives null. Fields are read through dynamic member
        /// access, so the context's runtime type decides which names resolve.
        /// </summary>
        public object OptimizeContext(object context, int maxTokens = TokenLimits.DEFAULT_CONTEXT)
        {
            try {
                if (context == null) {
                    return null;
                }
                dynamic contextData = context;
                var optimizedDict =
                    new Dictionary<string, object>();
                // With the default 8000, the working budget is 6000 tokens, and the tiers below
                // use 60%, 80% and 90% of it (3600, 4800 and 5400).
                int availableTokens = maxTokens - TokenLimits.RESERVED_OUTPUT;
                int tokenCount = 0;
                var criticalSections =
                    GetCriticalSections(contextData);
                // Critical sections are always kept, even if they alone exceed the budget.
                foreach (var item in criticalSections)
                {
                    optimizedDict[item.Key] = item.Value;
                    tokenCount +=
                        EstimateTokenCount(item.Value);
                }

                // High-priority sections are considered only while critical data uses under 60% of
                // the budget, and each is added only if the running total stays within 80%. A
                // section that does not fit is skipped, and later ones can still be added.
                if (tokenCount < availableTokens * 0.6) {
                    var highPrioritySections =
                        GetHighPrioritySections(contextData);
                    foreach (var item in highPrioritySections)
                    {
                        var itemTokens =
                            EstimateTokenCount(
                                item.Value);
                        if (tokenCount + itemTokens <= availableTokens * 0.8) {
                            optimizedDict[item.Key] =
                                item.Value;
                            tokenCount +=
                                itemTokens;
                        }
                    }
                }

                // History gets whatever remains of the full budget (for example, 6000 - 4000 =
                // 2000 tokens), but only if under 90% is already used.
                if (tokenCount < availableTokens * 0.9)
                {
                    var optimizedHistory = GetOptimizedConversationHistory(contextData, availableTokens - tokenCount);
                    if (optimizedHistory != null)
                    {
                        optimizedDict["conversationHistory"] = optimizedHistory;
                        tokenCount +=
                            EstimateTokenCount(optimizedHistory);
                    }
                }

                return optimizedDict;
            } catch (Exception) {
                return context;
            }
        }

        /// <summary>
        /// Copies sessionId and interviewContext when present; the null-conditional access yields
        /// null for a null context instead of throwing.
        /// </summary>
        private Dictionary<string, object> GetCriticalSections(
            dynamic context) {
            var critical =
                new Dictionary<string, object>();
            if (context?.sessionId != null) {
                critical["sessionId"] =
                    context.sessionId;
            }

            if (context?.interviewContext != null) {
                critical["interviewContext"] =
                    context.interviewContext;
            }

            return critical;
        }

        private Dictionary<string, object> GetHighPrioritySections(
            dynamic context) {
            var high =
                new Dictionary<string, object>();
            // Only the first three recentQuestions are kept, and only when the value can be cast
            // to an enumerable; otherwise the section is left out.
            if (context?.recentQuestions != null) {
                var recent =
                    context.recentQuestions as
                        IEnumerable<dynamic>;
                if (recent != null) {
                    high["recentQuestions"] =
                        recent.Take(3).ToList();
                }
            }

            if (context?.priorityContext != null) {
                high["priorityContext"] =
                    context.priorityContext;
            }

            return high;
        }

        /// <summary>
        /// Selects history entries from the end of the list backwards so the newest survive,
        /// inserting each at the front so the result keeps the original order. Returns null when
        /// there is no usable history, and the untouched history if an exception occurs.
        /// </summary>
        private object GetOptimizedConversationHistory(
            dynamic context, int availableTokens) {
            try {
                if (context?.conversationHistory == null) {
                    return null;
                }
                var history =
                    context.conversationHistory as
                        IEnumerable<dynamic>;
                if (history == null) {
                    return null;
                }

                var historyArray = history.ToArray();
                var optimized =
                    new List<object>();
                int tokenCount = 0;
                for (int i = historyArray.Length - 1; i >= 0; i--) {
                    object entry = historyArray[i];
                    int entryTokens =
                        EstimateTokenCount(entry);
                    // The first entry that does not fit ends the walk: a shortened copy of it is
                    // tried in the remaining space, and nothing older is included either way.
                    if (tokenCount + entryTokens <= availableTokens) {
                        optimized.Insert(0, entry);
                        tokenCount +=
                            entryTokens;
                    } else {
                        var truncated =
                            TruncateHistoryEntry(
                                entry,
                                availableTokens -
                                tokenCount);
                        if (truncated == null) {
                            break;
                        }

                        optimized.Insert(
                            0,
                            truncated);
                        break;
                    }
                }

                return optimized;
            } catch (Exception) {
                return context?.conversationHistory;
            }
        }

        /// <summary>
        /// Builds a reduced copy of a history entry with only timestamp, type and a length-capped
        /// content. Returns null when fewer than 50 tokens remain or on any error, which tells the
        /// caller to stop.
        /// </summary>
        private object TruncateHistoryEntry(
            object entry, int maxTokens)
        {
            try
            {
                if (maxTokens < 50)
                {
                    return null;
                }

                dynamic item = entry;
                var truncated =
                    new Dictionary<string, object>();
                if (item?.timestamp != null)
                {
                    truncated["timestamp"] = item.timestamp;
                }

                if (item?.type != null)
                {
                    truncated["type"] = item.type;
                }

                if (item?.content != null)
                {
                    var content =
                        item.content.ToString();
                    // Allows about four characters per token after setting aside 10 tokens for the
                    // other fields; maxTokens 100 gives 360 characters, followed by an appended
                    // "...".
                    int maxContentLength =
                        (maxTokens - 10) * 4;
                    if (content.Length > maxContentLength)
                    {
                        content =
                            content.Substring(
                                    0,
                                    maxContentLength)
                                + "...";
                    }
                    truncated["content"] =
                        content;
                }

                return truncated;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports per-section token counts, JSON lengths and recommendations for a fixed set of
        /// section names. A null context yields zero totals and an empty section array; a failure
        /// outside the per-section loop yields zeros plus the exception message.
        /// </summary>
        public object GetContextSizeStats(object context)
        {
            try
            {
                if (context == null)
                {
                    return new {
                        totalTokens = 0,
                        sections = new object[0]
                    };
                }

                dynamic contextData = context;
                var sections =
                    new List<object>();
                int totalTokens = 0;
                string[] sectionNames = new string[]
                {
                    "sessionId",
                    "interviewContext",
                    "conversationHistory",
                    "recentQuestions",
                    "priorityContext",
                    "statistics"
                };
                for (int i = 0; i < sectionNames.Length; i++)
                {
                    string section = sectionNames[i];
                    // A section that fails to read or serialise is skipped silently, so the rest
                    // are still measured.
                    try
                    {
                        var sectionValue =
                            GetProperty(
                                contextData,
                                section);
                        if (sectionValue != null)
                        {
                            var sectionTokens =
                                EstimateTokenCount(
                                    sectionValue);
                            totalTokens +=
                                sectionTokens;
                            sections.Add(
                                new
                                {
                                    name = section,
                                    tokens = sectionTokens,
                                    size = JsonConvert.SerializeObject(sectionValue, Formatting.None).Length
                                });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Sections are sorted largest first for display, while the recommendations receive
                // the list in sectionNames order.
                return new
                {
                    totalTokens =
                        totalTokens,
                    sections =
                        sections
                        .OrderByDescending(
                            s =>
                                ((dynamic)s)
                                .tokens)
                        .ToArray(),
                    recommendations =
                        GetOptimizationRecommendations(
                            totalTokens,
                            sections)
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    totalTokens = 0,
                    sections = new object[0],
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Reads a public property by reflection, so a dictionary's keys are not found this way and
        /// yield null; errors also yield null.
        /// </summary>
        private object GetProperty(
            object obj, string propertyName)
        {
            try
            {
                var prop =
                    obj.GetType()
                        .GetProperty(
                            propertyName);
                return prop?.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        private string[]
            GetOptimizationRecommendations(
                int totalTokens,
                List<object> sections)
        {
            var recommendations =
                new List<string>();
            // The two size warnings are independent, so a context above 16385 tokens gets both.
            if (totalTokens > TokenLimits.DEFAULT_CONTEXT)
            {
                recommendations.Add(
                    $"Context size ({totalTokens} tokens) exceeds recommended limit ({TokenLimits.DEFAULT_CONTEXT})");
            }

            if (totalTokens > TokenLimits.GPT35_TURBO)
            {
                recommendations.Add(
                    "Context too large for GPT-3.5 Turbo");
            }

            // Checks the first three entries of the list it is given and suggests truncating any
            // above 1000 tokens.
            foreach (var section in sections.Take(3)) {
                if (((dynamic)section).tokens > 1000) {
                    recommendations.Add(
                        string.Format(
                            "Consider truncating {0} section ({1} tokens)",
                            ((dynamic)section).name,
                            ((dynamic)section).tokens));
                }
            }

            return recommendations.ToArray();
        }

        /// <summary>
        /// True when the serialised context's estimate fits within the model limit minus
        /// RESERVED_OUTPUT; for "gpt-4" that is 8192 - 2000 = 6192 tokens.
        /// </summary>
        public bool ValidateContextSize(object context,
            string modelName = "gpt-4")
        {
            int estimatedTokens =
                EstimateTokenCount(context);
            int modelLimit =
                GetModelTokenLimit(modelName);
            int safetyBuffer =
                TokenLimits.RESERVED_OUTPUT;
            return estimatedTokens <=
                modelLimit - safetyBuffer;
        }

        /// <summary>
        /// Matches names case-insensitively via ToLower; unknown names fall back to
        /// DEFAULT_CONTEXT, and a null name throws.
        /// </summary>
        private int GetModelTokenLimit(string modelName)
        {
            return modelName.ToLower()
                switch
                {
                    "gpt-4-turbo" => TokenLimits.GPT4_TURBO,
                    "gpt-4" => TokenLimits.GPT4,
                    "gpt-3.5-turbo" => TokenLimits.GPT35_TURBO,
                    "claude-3-opus" => TokenLimits.CLAUDE_3_OPUS,
                    "claude-3-sonnet" => TokenLimits.CLAUDE_3_SONNET,
                    "claude-3-haiku" => TokenLimits.CLAUDE_3_HAIKU,
                    _ => TokenLimits.DEFAULT_CONTEXT
                };
        }
    }
}
