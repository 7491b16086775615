using BraroRix.Services;
using Xunit;

namespace BraroRix.Tests
{
    public class SyntaxHighlightingServiceTests
    {
        private static readonly Dictionary<string, string> Snippets = new Dictionary<string, string>
        {
            ["C++"] = "// count\nint main() {\n    return printf(\"a \\\" b\", 42);\n}",
            ["C#"] = "/* count */\npublic int Count() { return \"a \\\" b\".Length + 42; }",
            ["JavaScript"] = "// count\nconst total = `a ${b}` + \"c\" + 42;",
            ["TypeScript"] = "// count\nlet total: number = 'a \\' b'.length + 42;",
            ["Python"] = "# count\ndef count(items):\n    return len(\"a \\\" b\") + 42",
            ["Java"] = "// count\npublic static int count() { return \"a\".length() + 42; }",
            ["Go"] = "// count\nfunc count() int { return len(`raw \\ string`) + 42 }",
            ["Rust"] = "// count\nfn count<'a>(s: &'a str) -> usize { let c = '\\''; s.len() + 42 }",
            ["PHP"] = "# count\nfunction count() { return strlen(\"a \\\" b\") + 42; }",
            ["Ruby"] = "# count\ndef count\n  return \"a \\\" b\".length + 42\nend",
            ["Swift"] = "// count\nfunc count() -> Int { return \"a \\\" b\".count + 42 }",
            ["Kotlin"] = "// count\nfun count(): Int { return \"a \\\" b\".length + 42 }",
            ["Scala"] = "// count\ndef count(): Int = { val s = \"a \\\" b\"; s.length + 42 }",
            ["C"] = "/* count */\nint count(void) { return sizeof(\"a \\\" b\") + 42; }",
            ["SQL"] = "-- count\nselect count(*) from users where name = 'a '' b' and age > 42;"
        };

        [Fact]
        public void Tokenize_ColoursEachLanguageAndKeepsTheCodeUnchanged()
        {
            foreach (var (language, code) in Snippets)
            {
                var tokens = SyntaxHighlightingService.Tokenize(code, language);

                Assert.Equal(code, string.Concat(tokens.Select(t => t.Text)));
                foreach (var kind in new[] { "keyword", "string", "comment", "number" })
                {
                    Assert.True(tokens.Any(t => t.Kind == kind), $"{language} has no {kind}");
                }
                Assert.Contains(tokens, t => t.Kind == "comment" && t.Text.Contains("count") && !t.Text.Contains("42"));
                Assert.Contains(tokens, t => t.Kind == "number" && t.Text == "42");
            }

            Assert.Equal(new[] { ("echo $HOME # home", "plain") }, SyntaxHighlightingService.Tokenize("echo $HOME # home", "Bash"));
            Assert.DoesNotContain(SyntaxHighlightingService.Tokenize("fn f<'a>(s: &'a str) {}", "rust"), t => t.Kind == "string");
            Assert.Contains(SyntaxHighlightingService.Tokenize("s := `a\\` + 42", "go"), t => t.Kind == "number");
        }
    }
}
