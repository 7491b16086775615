/*
 * Builds a wrapping WPF TextBlock from multi-line, markdown-like text, styled for the current
 * light or dark theme. FormatMarkdownText decides the theme once through IsDarkTheme, splits the
 * text into lines, and passes each ordinary line to ProcessLineWithMixedMarkdown. That method
 * splits the line into bold and inline-code spans and appends runs directly to the same
 * TextBlock's Inlines. Lines that start with a triple-backtick fence get a monospaced run of their
 * own. GetThemeBrush supplies the default text color from application resources and falls back to
 * white.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace BraroRix.Formatters
{
    public static class MarkdownFormatter
    {
        private static bool IsDarkTheme()
        {
            var background = Application.Current?.Resources["BackgroundColor"] as SolidColorBrush;
            if (background != null)
            {
                // Calculate brightness - if average RGB is less than 128, it's dark
                var color = background.Color;
                // The three channels are averaged, so (40, 40, 60) averages 46.7 and counts as
                // dark, while (200, 200, 200) counts as light. With no Application, or no
                // SolidColorBrush under BackgroundColor, dark is assumed.
                return (color.R + color.G + color.B) / 3.0 < 128;
            }
            return true; // Default to dark theme
        }
        /// <summary>
        /// The theme flag is read once here and reused for every line, so all runs in one block
        /// share one theme decision. Every line, including the last, is followed by a LineBreak, so
        /// the block ends with a trailing break.
        /// </summary>
        public static TextBlock FormatMarkdownText(string markdown)
        {
            var isDark = IsDarkTheme();
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("DefaultTextColor"),
                Margin = new System.Windows.Thickness(15)
            };

            // Null or empty input still returns a styled but empty TextBlock, never null.
            if (string.IsNullOrEmpty(markdown))
                return textBlock;

            // Splitting only on '\n' leaves a trailing '\r' on lines from "\r\n" text. A line
            // holding just "\r" counts as whitespace and becomes a plain break.
            var lines = markdown.Split('\n');
            
            foreach (var line in lines)
            {
                // A blank or whitespace-only line adds exactly one LineBreak. Following the break
                // that ended the previous line, it shows as an empty line.
                if (string.IsNullOrWhiteSpace(line))
                {
                    textBlock.Inlines.Add(new LineBreak());
                    continue;
                }

                // Check for code blocks
                if (line.StartsWith("```"))
                {
                    // Only the fence line itself is styled: the text after the three backticks,
                    // such as a language name, becomes a monospaced colored run between two
                    // breaks. Lines between two fences are not tracked as a block and go through
                    // inline parsing like any other line.
                    textBlock.Inlines.Add(new LineBreak());
                    textBlock.Inlines.Add(new Run(line.Substring(3)) 
                    { 
                        FontFamily = new FontFamily("Consolas"),
                        Foreground = isDark 
                            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 220, 254))
                            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 200))
                    });
                    textBlock.Inlines.Add(new LineBreak());
                    continue;
                }

                // Process line for mixed markdown (bold and code)
                ProcessLineWithMixedMarkdown(line, textBlock, isDark);
                
                textBlock.Inlines.Add(new LineBreak());
            }

            return textBlock;
        }

        private static Brush GetThemeBrush(string resourceKey)
        {
            // Try to get from application resources first
            var resource = Application.Current?.Resources[resourceKey];
            // The brush object itself is returned, not a resource reference, so each run keeps the
            // brush found at format time. Text formatted before a theme switch keeps its old color
            // until it is formatted again. A missing key, no Application, or a non-Brush value
            // such as a Color all fall back to opaque white.
            if (resource is Brush brush)
                return brush;
            
            // Fallback to white if resource not found
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
        }

        /// <summary>
        /// Uses the same token pattern as MarkdownToInlinesConverter, so unclosed markers come
        /// through as single plain characters: "x `y" yields "x ", "`", "y". Unlike the converter,
        /// plain runs get an explicit theme foreground.
        /// </summary>
        private static void ProcessLineWithMixedMarkdown(string line, TextBlock textBlock, bool isDark)
        {
            // Regex to match **text**, `code`, regular text, and a lone * or ` as regular text
            var pattern = @"(\*\*.*?\*\*|`.*?`|[^*`]+|[*`])";
            var matches = Regex.Matches(line, pattern);

            foreach (Match match in matches)
            {
                var content = match.Value;
                
                if (string.IsNullOrEmpty(content))
                    continue;

                // At least one character must sit between the markers, so "**ok**" becomes the
                // bold run "ok".
                if (content.StartsWith("**") && content.EndsWith("**") && content.Length > 4)
                {
                    // Bold text - with gradient background
                    var boldText = content.Substring(2, content.Length - 4);
                    
                    var gradient = new LinearGradientBrush();
                    // Light themes get the paler pair of stops and dark themes the stronger pair.
                    // Both gradients run diagonally across the run's bounds.
                    if (!isDark)
                    {
                        gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 230, 150), 0));
                        gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 120), 1));
                    }
                    else
                    {
                        gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 70), 0));
                        gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 140, 50), 1));
                    }
                    gradient.StartPoint = new System.Windows.Point(0, 0);
                    gradient.EndPoint = new System.Windows.Point(1, 1);
                    
                    textBlock.Inlines.Add(new Run(boldText) 
                    { 
                        FontWeight = FontWeights.Bold, 
                        Background = gradient, 
                        Foreground = isDark 
                            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 33, 33))  // Very dark text for dark mode
                            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50))  // Dark text for light mode
                    });
                }
                else if (content.StartsWith("`") && content.EndsWith("`") && content.Length > 2)
                {
                    // Code - themed background
                    var codeText = content.Substring(1, content.Length - 2);
                    // Code spans use a fixed FontSize of 13, whatever the TextBlock's size. "``"
                    // fails the Length > 2 test and is added as plain text.
                    textBlock.Inlines.Add(new Run(codeText) 
                    { 
                        FontFamily = new FontFamily("Consolas"),
                        Background = isDark
                            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 55, 65))
                            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 245)),
                        Foreground = isDark 
                            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 219, 116))
                            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 30, 30)),
                        FontSize = 13
                    });
                }
                else if (content.Contains("**"))
                {
                    // Fallback for any remaining ** patterns
                    var parts = content.Split(new[] { "**" }, System.StringSplitOptions.None);
                    // This branch is reached for a bold match of exactly "****", which splits into
                    // three empty parts. Unlike the converter, every part is added here: an empty
                    // plain run, an empty bold run, then another empty plain run.
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Even indices lie outside the marker pairs and take the default text
                        // color. Odd indices sit between markers and get the bold gradient
                        // styling.
                        if (i % 2 == 0) // Odd indices are bold
                        {
                            // Add the actual content without the ** markers
                            textBlock.Inlines.Add(new Run(parts[i]) 
                            { 
                                Foreground = GetThemeBrush("DefaultTextColor")
                            });
                        }
                        else
                        {
                            var gradient = new LinearGradientBrush();
                            if (!isDark)
                            {
                                gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 230, 150), 0));
                                gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 120), 1));
                            }
                            else
                            {
                                gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 70), 0));
                                gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 140, 50), 1));
                            }
                            gradient.StartPoint = new System.Windows.Point(0, 0);
                            gradient.EndPoint = new System.Windows.Point(1, 1);
                            
                            textBlock.Inlines.Add(new Run(parts[i]) 
                            { 
                                FontWeight = FontWeights.Bold, 
                                Background = gradient, 
                                Foreground = isDark 
                                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 33, 33))  // Very dark text for dark mode
                                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50))  // Dark text for light mode
                            });
                        }
                    }
                }
                else
                {
                    // Regular text
                    textBlock.Inlines.Add(new Run(content) { Foreground = GetThemeBrush("DefaultTextColor") });
                }
            }
        }
    }
}
