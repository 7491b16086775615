using System;
using System.Collections.Generic;
using BraroRix.Models;
using BraroRix.Services;

namespace BraroRix.Helpers
{
    /// <summary>
    /// Kind of a segment of streaming markdown content
    /// </summary>
    public enum StreamingSegmentType
    {
        /// <summary>
        /// Plain markdown text between code fences.
        /// </summary>
        Text,
        CodeBlock
    }

    /// <summary>
    /// Represents a segment of streaming markdown content
    /// </summary>
    public class StreamingSegment
    {
        public StreamingSegmentType Type { get; set; }
        public string Content { get; set; }
        public string Language { get; set; } // Only for code blocks
        /// <summary>
        /// False while a segment may still grow as more streamed text arrives.
        /// </summary>
        public bool IsComplete { get; set; } // Whether this segment is fully parsed
        public string RawContent { get; set; } // Original content before any processing
    }

    /// <summary>
    /// Result of streaming markdown parsing
    /// </summary>
    public class StreamingMarkdownResult
    {
        public List<StreamingSegment> Segments { get; set; }
    }

    /// <summary>
    /// Result of streaming code block parsing
    /// </summary>
    public class StreamingCodeBlockResult
    {
        public string PreCodeText { get; set; }
        public List<CodeBlock> CodeBlocks { get; set; }
        public string PostCodeText { get; set; }
        public List<ContentSegment> InterspersedSegments { get; set; }
    }

    /// <summary>
    /// Represents a segment of content that can be either text or a code block
    /// </summary>
    public class ContentSegment
    {
        /// <summary>
        /// A separate enum from StreamingSegmentType, so values must be mapped, not cast by name.
        /// </summary>
        public enum SegmentType
        {
            Text,
            CodeBlock
        }

        /// <summary>
        /// Type tells which of TextContent or CodeBlockContent is meaningful.
        /// </summary>
        public SegmentType Type { get; set; }
        public string TextContent { get; set; }
        public CodeBlock CodeBlockContent { get; set; }

        /// <summary>
        /// Only TextContent is set. CodeBlockContent stays null.
        /// </summary>
        public static ContentSegment CreateText(string text)
        {
            return new ContentSegment { Type = SegmentType.Text, TextContent = text };
        }

        public static ContentSegment CreateCodeBlock(CodeBlock codeBlock)
        {
            // Only CodeBlockContent is set. TextContent stays null.
            return new ContentSegment { Type = SegmentType.CodeBlock, CodeBlockContent = codeBlock };
        }
    }
}
