/*
 * Picks the background brush for a message bubble from its role string and adapts it to the
 * current application theme. Each call reads theme brushes from Application.Current resources by
 * key and builds a new brush. "Interviewer" gets a translucent accent, "Interviewee" a lightened
 * secondary background, and "AI" and "ClarifyingQuestions" diagonal two-stop gradients whose stops
 * depend on a dark-theme test. Any other role gets a darkened copy of the background. A fixed
 * color is returned instead when a needed resource is missing or is not a SolidColorBrush, and
 * also when the value or Application.Current is null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BraroRix.Converters
{
    public class RoleToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null role and a missing Application.Current return the same opaque gray, so a
            // brush comes back even when no Application object exists.
            if (value == null)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50));

            string role = value.ToString();
            
            // Get the current theme colors
            var app = System.Windows.Application.Current;
            if (app == null)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50));

            // Matching uses the exact, case-sensitive ToString text, so "ai" or "interviewer" fall
            // through to the default branch.
            switch (role)
            {
                case "Interviewer":
                    // Interviewer: Lighter accent color background
                    var accentColor = app.Resources["AccentColor"] as System.Windows.Media.SolidColorBrush;
                    if (accentColor != null)
                    {
                        // Translucent accent color for Interviewer
                        var baseColor = accentColor.Color;
                        // Alpha 40 of 255 is about 16% opacity, so the bubble shows a faint tint
                        // of the accent over whatever lies beneath it. The accent brush's own
                        // alpha is discarded.
                        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, baseColor.R, baseColor.G, baseColor.B));
                    }
                    // This fixed tint is used when AccentColor is absent or is not a
                    // SolidColorBrush, and it keeps the same alpha of 40.
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 86, 156, 214));
                
                case "Interviewee":
                    // Interviewee: More visible secondary background color
                    var secondaryBg = app.Resources["SecondaryBackgroundColor"] as System.Windows.Media.SolidColorBrush;
                    if (secondaryBg != null)
                    {
                        // Use actual theme color with slight brightness increase for visibility
                        var baseColor = secondaryBg.Color;
                        // Each channel gains 12 using int arithmetic and is capped at 255 before
                        // the byte cast, so it cannot wrap: (250, 30, 30) becomes (255, 42, 42).
                        // FromRgb makes the result fully opaque.
                        var adjustedColor = System.Windows.Media.Color.FromRgb(
                            (byte)Math.Min(255, baseColor.R + 12),
                            (byte)Math.Min(255, baseColor.G + 12),
                            (byte)Math.Min(255, baseColor.B + 12));
                        return new System.Windows.Media.SolidColorBrush(adjustedColor);
                    }
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 62));
                
                case "AI":
                    // AI: Beautiful gradient background
                    var background = app.Resources["BackgroundColor"] as System.Windows.Media.SolidColorBrush;
                    // Only the red channel decides dark versus light, so a background of (100,
                    // 200, 200) counts as dark here even though its channel average is about 167.
                    // When BackgroundColor is missing or not a SolidColorBrush, the light gradient
                    // is used.
                    if (background != null && background.Color.R < 128) // Dark theme
                    {
                        // Dark gradient for AI messages in dark theme
                        var gradient = new System.Windows.Media.LinearGradientBrush();
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(52, 58, 64), 0.0));
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(73, 80, 87), 1.0));
                        gradient.StartPoint = new System.Windows.Point(0, 0);
                        gradient.EndPoint = new System.Windows.Point(1, 1);
                        return gradient;
                    }
                    else // Light theme
                    {
                        // Elegant white to light blue gradient for AI messages
                        var gradient = new System.Windows.Media.LinearGradientBrush();
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(248, 249, 250), 0.0));
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(233, 236, 239), 1.0));
                        gradient.StartPoint = new System.Windows.Point(0, 0);
                        gradient.EndPoint = new System.Windows.Point(1, 1);
                        return gradient;
                    }
                
                case "ClarifyingQuestions":
                    // ClarifyingQuestions: Blue gradient
                    var bgClarify = app.Resources["BackgroundColor"] as System.Windows.Media.SolidColorBrush;
                    // This uses the same resource and the same red-channel test as the AI case, so
                    // both gradient roles change theme together.
                    if (bgClarify != null && bgClarify.Color.R < 128) // Dark theme
                    {
                        // Dark blue gradient
                        var gradient = new System.Windows.Media.LinearGradientBrush();
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(25, 52, 92), 0.0));
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(39, 73, 125), 1.0));
                        gradient.StartPoint = new System.Windows.Point(0, 0);
                        gradient.EndPoint = new System.Windows.Point(1, 1);
                        return gradient;
                    }
                    else // Light theme
                    {
                        // Light blue gradient
                        var gradient = new System.Windows.Media.LinearGradientBrush();
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(220, 235, 252), 0.0));
                        gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(188, 216, 250), 1.0));
                        gradient.StartPoint = new System.Windows.Point(0, 0);
                        gradient.EndPoint = new System.Windows.Point(1, 1);
                        return gradient;
                    }
                
                // Covers every role not matched above, including an empty string.
                default:
                    // Default: slightly darker than background
                    var defaultBg = app.Resources["BackgroundColor"] as System.Windows.Media.SolidColorBrush;
                    if (defaultBg != null)
                    {
                        var baseColor = defaultBg.Color;
                        // Each channel drops by 16 and is floored at 0 before the byte cast: (10,
                        // 30, 200) becomes (0, 14, 184).
                        var adjustedColor = System.Windows.Media.Color.FromRgb(
                            (byte)Math.Max(0, baseColor.R - 16),
                            (byte)Math.Max(0, baseColor.G - 16),
                            (byte)Math.Max(0, baseColor.B - 16));
                        return new System.Windows.Media.SolidColorBrush(adjustedColor);
                    }
                    // This fixed color is used when BackgroundColor is missing or is not a
                    // SolidColorBrush.
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 44, 44));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A brush cannot be mapped back to a role, so only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
