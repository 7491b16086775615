using System.Collections.Generic;

namespace BraroRix.Models
{
    public class ConversationMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }

    public class WhatToSayResponse
    {
        public bool Success { get; set; }
        public string Suggestion { get; set; }
        public bool Skipped { get; set; }
        public string SkipReason { get; set; }
        public string SkipMessage { get; set; }
        public bool HadRAGContext { get; set; }
        public string ImageHash { get; set; }
        public string ImageId { get; set; }
        public bool HadImage { get; set; }
        public bool Clarify { get; set; }
        public List<string> ClarifyList { get; set; }
        public string ClarificationId { get; set; }
        public string QuestionId { get; set; }
        public string DetectedQuestion { get; set; }
    }

    public class DirectClarifyResponse
    {
        public List<string> Questions { get; set; }
        public int RemainingRequests { get; set; }
    }

    public class QuestionResponse
    {
        public string RequestId { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        public string DetectedQuestion { get; set; }
        public string QuestionType { get; set; }
        public string QuestionLanguage { get; set; }
        public string Reasoning { get; set; }
        public string ConfidenceLevel { get; set; }
        public bool RequiresClarification { get; set; }
        public List<ClarifyingQuestion> ClarifyingQuestions { get; set; }
        public string SessionId { get; set; }
        public bool NeedsRAG { get; set; }
    }

    public class ClarifyingQuestion
    {
        public string Id { get; set; }
        public string Question { get; set; }
        public string Type { get; set; }
        public List<string> Options { get; set; }
    }

    /// <summary>
    /// One line of the old streaming format, read with the server's lower-case names
    /// </summary>
    public class StreamData
    {
        public string chunk { get; set; }
        public bool done { get; set; }
        public string fullResponse { get; set; }
        public object classification { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// What the user answered to one clarifying question
    /// </summary>
    public class ClarificationAnswer
    {
        public string QuestionId { get; set; }
        public string Answer { get; set; }
    }

    public class ClarificationResponse
    {
        public bool Success { get; set; }
        public string Answer { get; set; }
        public string OriginalQuestion { get; set; }
    }

    public class ClarificationStreamChunk
    {
        public string Chunk { get; set; }
        public bool? Done { get; set; }
        public string Error { get; set; }
        public string OriginalQuestion { get; set; }
        public string FullResponse { get; set; }
    }

    public class CodeBlock
    {
        public CodeBlock(string language, string code)
        {
            Language = language;
            Code = code;
        }

        public string Language { get; set; }
        public string Code { get; set; }
        public bool IsComplete { get; set; }
    }
}
