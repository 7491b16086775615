/*
 * Turns one string into a list of WPF Run inlines for data binding. Spans wrapped in double
 * asterisks become bold runs on a diagonal gradient, and spans wrapped in backticks become
 * monospaced runs on a dark background. Convert hands the text to ProcessMarkdownLine, which
 * splits it into tokens with one regex and appends runs to the shared list. If anything throws
 * during that pass, the partial list is replaced by a single plain run. ConvertBack is not
 * supported, so the conversion works in one direction only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraroRix.Converters
{
    public class MarkdownToInlinesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, and any value whose ToString is empty, yields null rather than an empty list.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return null;

            string text = value.ToString();
            var inlines = new List<Inline>();

            try
            {
                // Parse **bold** text
                ProcessMarkdownLine(text, inlines);
            }
            catch (Exception)
            {
                // Fallback to plain text
                inlines.Clear();
                // The Clear above drops any runs appended before the exception, so the result
                // holds the whole text exactly once, unstyled, instead of a partial styled copy
                // followed by a plain one.
                inlines.Add(new Run(text));
            }

            return inlines;
        }

        /// <summary>
        /// At each position the regex tries its alternatives in order: a closed bold pair, a closed
        /// code pair, a stretch with no asterisk or backtick, then a single asterisk or backtick.
        /// An unclosed marker therefore ends up in the last alternative, so "a **b" yields "a ",
        /// "*", "*", "b", all as plain runs. Because '.' does not match a newline, a pair split
        /// across lines also stays plain.
        /// </summary>
        private void ProcessMarkdownLine(string text, List<Inline> inlines)
        {
            // Regex to match **text**, `code`, regular text, and a lone * or ` as regular text
            var pattern = @"(\*\*.*?\*\*|`.*?`|[^*`]+|[*`])";
            var matches = Regex.Matches(text, pattern);

            foreach (Match match in matches)
            {
                var content = match.Value;
                
                if (string.IsNullOrEmpty(content))
                    continue;

                // Length > 4 requires at least one character between the markers, so "**x**"
                // becomes the bold run "x".
                if (content.StartsWith("**") && content.EndsWith("**") && content.Length > 4)
                {
                    // Bold text - with gradient background
                    var boldText = content.Substring(2, content.Length - 4);
                    
                    // A new brush is built for each bold span. Its stops run diagonally from the
                    // top-left to the bottom-right of the run's bounds.
                    var gradient = new LinearGradientBrush();
                    gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 70), 0));
                    gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 140, 50), 1));
                    gradient.StartPoint = new System.Windows.Point(0, 0);
                    gradient.EndPoint = new System.Windows.Point(1, 1);
                    
                    inlines.Add(new Run(boldText) 
                    { 
                        FontWeight = System.Windows.FontWeights.Bold, 
                        Background = gradient, 
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 33, 33))
                    });
                }
                else if (content.StartsWith("`") && content.EndsWith("`") && content.Length > 2)
                {
                    // Code - simple dark background
                    var codeText = content.Substring(1, content.Length - 2);
                    // The font string lists fallback families in order. "``" fails the Length > 2
                    // test, contains no double asterisk, and is added as plain text.
                    inlines.Add(new Run(codeText) 
                    { 
                        FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 44, 52)),
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 219, 116)),
                        FontSize = 13
                    });
                }
                else if (content.Contains("**"))
                {
                    // Fallback for any remaining ** patterns
                    var parts = content.Split(new[] { "**" }, StringSplitOptions.None);
                    // This branch is reached when a bold match is exactly "****". The split gives
                    // three empty strings: the two empty outer parts are skipped, and one empty
                    // bold run is added.
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Even indices lie outside marker pairs and stay plain. Odd indices lie
                        // between an opening and a closing marker and get the bold styling.
                        if (i % 2 == 0) // Odd indices are bold
                        {
                            // Add the actual content without the ** markers
                            if (!string.IsNullOrEmpty(parts[i]))
                            {
                                inlines.Add(new Run(parts[i]));
                            }
                        }
                        else
                        {
                            var gradient = new LinearGradientBrush();
                            gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 200, 70), 0));
                            gradient.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(255, 140, 50), 1));
                            gradient.StartPoint = new System.Windows.Point(0, 0);
                            gradient.EndPoint = new System.Windows.Point(1, 1);
                            
                            inlines.Add(new Run(parts[i]) 
                            { 
                                FontWeight = System.Windows.FontWeights.Bold, 
                                Background = gradient, 
                                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 33, 33))
                            });
                        }
                    }
                }
                else
                {
                    // Regular text
                    inlines.Add(new Run(content));
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Runs cannot be turned back into source text, so only one-way bindings work with this
            // converter.
            throw new NotSupportedException();
        }
    }
}
