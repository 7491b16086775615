using BraroRix.Helpers;
using Xunit;

namespace BraroRix.Tests
{
    public class InputSanitizerTests
    {
        [Fact]
        public void SanitizeChatMessage_StripsInjectionButKeepsOtherHtml()
        {
            var input = "  Use <b>bold</b><script>alert(1)</script> and <iframe src=\"x\">f</iframe><object>o</object>" +
                        "<embed src=\"e\">e</embed> javascript:run() vbscript:run data:text/html;base64,AAAA <div onclick=go()>x</div>\u0001\u0007 \n";

            var result = InputSanitizer.SanitizeChatMessage(input);

            Assert.Equal("Use <b>bold</b> and  run() run ,AAAA <div go()>x</div>", result);
            Assert.Equal("if condition = true", InputSanitizer.SanitizeChatMessage("if condition = true"));
        }

        [Fact]
        public void SanitizeChatMessage_CapsLengthAndHandlesEmpty()
        {
            Assert.Equal(string.Empty, InputSanitizer.SanitizeChatMessage(null));
            Assert.Equal(InputSanitizer.GetMaxMessageLength(), InputSanitizer.SanitizeChatMessage(new string('a', 10050)).Length);
        }

        [Theory]
        [InlineData("   ")]
        [InlineData("<script>alert(1)</script>")]
        [InlineData("<iframe src=\"x\"></iframe>")]
        [InlineData("click javascript:alert(1)")]
        [InlineData("vbscript:msgbox")]
        public void IsValidChatMessage_RejectsEmptyAndInjection(string input)
        {
            Assert.False(InputSanitizer.IsValidChatMessage(input));
        }

        [Fact]
        public void IsValidChatMessage_RejectsOverLongButAcceptsHtmlDiscussion()
        {
            Assert.False(InputSanitizer.IsValidChatMessage(new string('a', 10001)));
            Assert.True(InputSanitizer.IsValidChatMessage("How do I center a <div> with <b>flexbox</b>?"));
        }
    }
}
