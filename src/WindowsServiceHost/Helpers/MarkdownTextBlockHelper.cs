using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Text.RegularExpressions;
using BraroRix.Models;
namespace BraroRix.Helpers
{
    /// <summary>
    /// Enhanced helper class that renders Markdown text with proper code block formatting
    /// </summary>
    public static class MarkdownTextBlockHelper
    {
        public static readonly DependencyProperty MarkdownTextProperty =
            DependencyProperty.RegisterAttached(
                "MarkdownText",           // ← name MUST match GetMarkdownText/SetMarkdownText
                typeof(string),
                typeof(MarkdownTextBlockHelper),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnMarkdownTextChanged));
    public static readonly DependencyProperty SyntaxHighlightedCodeProperty =
   DependencyProperty.RegisterAttached(
     "SyntaxHighlightedCode",
       typeof(string),
    typeof(MarkdownTextBlockHelper),
         new FrameworkPropertyMetadata(
   string.Empty,
      FrameworkPropertyMetadataOptions.AffectsRender,
       OnSyntaxHighlightedCodeChanged));
        // Attached property to hold the language of the code block (e.g., SystemDesign, Coding, Technical, RAG, General)
        public static readonly DependencyProperty CodeLanguageProperty =
        DependencyProperty.RegisterAttached(
            "CodeLanguage",
            typeof(string),
            typeof(MarkdownTextBlockHelper),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnCodeLanguageChanged));

        /// <summary>
        /// Gets the markdown text from the attached property
        /// </summary>
        public static string GetMarkdownText(DependencyObject obj)
        {
            return (string)obj.GetValue(MarkdownTextProperty);
        }

        /// <summary>
        /// Sets the markdown text for the attached property
        /// </summary>
        public static void SetMarkdownText(DependencyObject obj, string value)
        {
            obj.SetValue(MarkdownTextProperty, value);
        }
        public static string GetSyntaxHighlightedCode(DependencyObject obj)
        {
            return (string)obj.GetValue(SyntaxHighlightedCodeProperty);
        }

 public static void SetSyntaxHighlightedCode(DependencyObject obj, string value)
 {
     obj.SetValue(SyntaxHighlightedCodeProperty, value);
 }

        // Getter and setter for CodeLanguageProperty
        public static string GetCodeLanguage(DependencyObject obj)
        {
            return (string)obj.GetValue(CodeLanguageProperty);
        }

        public static void SetCodeLanguage(DependencyObject obj, string value)
        {
            obj.SetValue(CodeLanguageProperty, value);
        }

        private static void OnSyntaxHighlightedCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
   {
     ApplySyntaxHighlighting(d);
        }

        private static void OnCodeLanguageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Re-apply highlighting with the updated language
            ApplySyntaxHighlighting(d);
        }

        // Helper used when either code changes or language changes to keep output consistent
        private static void ApplySyntaxHighlighting(DependencyObject d)
        {
     if (d is not TextBlock textBlock)
       return;

            string syntaxHighlightedCode = GetSyntaxHighlightedCode(textBlock);
            string codeLanguage = GetCodeLanguage(textBlock);

      if (string.IsNullOrEmpty(syntaxHighlightedCode))
 {
        textBlock.Inlines.Clear();
   return;
   }

            textBlock.Inlines.Clear();
    AddSyntaxHighlightedCode(textBlock, syntaxHighlightedCode, codeLanguage ?? "text");
        }

  /// <summary>
  /// Converts LaTeX math notation to readable Unicode text
   /// </summary>
 private static string UnescapeMathNotation(string text)
 {
            if (string.IsNullOrEmpty(text))
           return text;

            // First handle common LaTeX text formatting commands
               text = Regex.Replace(text, @"\\text\{([^}]+)\}", "$1");

            // Handle binomial coefficient notation: \binom{n}{k} becomes C(n,k)
            text = Regex.Replace(text, @"\\binom\{([^}]+)\}\{([^}]+)\}", "C($1,$2)");

            // Handle fractions: \frac{a}{b} becomes (a)/(b)
            text = Regex.Replace(text, @"\\frac\{([^}]+)\}\{([^}]+)\}", "($1)/($2)");

            // Handle square roots: \sqrt{a} becomes √(a)
            text = Regex.Replace(text, @"\\sqrt\{([^}]+)\}", "√($1)");

            // Handle log functions: \log{a} becomes log(a)
            text = Regex.Replace(text, @"\\log\{([^}]+)\}", "log($1)");

            // Handle natural log: \ln{a} becomes ln(a)
            text = Regex.Replace(text, @"\\ln\{([^}]+)\}", "ln($1)");

            // Handle exponential: \exp{a} becomes exp(a)
            text = Regex.Replace(text, @"\\exp\{([^}]+)\}", "exp($1)");

            // Handle common mathematical operators
            text = Regex.Replace(text, @"\\cdot", "·");
            text = Regex.Replace(text, @"\\times", "×");
            text = Regex.Replace(text, @"\\div", "÷");
            text = Regex.Replace(text, @"\\pm", "±");
            text = Regex.Replace(text, @"\\mp", "∓");
            text = Regex.Replace(text, @"\\leq", "≤");
            text = Regex.Replace(text, @"\\geq", "≥");
            text = Regex.Replace(text, @"\\neq", "≠");
            text = Regex.Replace(text, @"\\approx", "≈");
            text = Regex.Replace(text, @"\\equiv", "≡");
            text = Regex.Replace(text, @"\\propto", "∝");
            text = Regex.Replace(text, @"\\sum", "Σ");
            text = Regex.Replace(text, @"\\prod", "Π");
            text = Regex.Replace(text, @"\\int", "∫");
            text = Regex.Replace(text, @"\\partial", "∂");
            text = Regex.Replace(text, @"\\nabla", "∇");
            text = Regex.Replace(text, @"\\infty", "∞");
            text = Regex.Replace(text, @"\\lim", "lim");
            text = Regex.Replace(text, @"\\log", "log");
            text = Regex.Replace(text, @"\\ln", "ln");
            text = Regex.Replace(text, @"\\exp", "exp");
            text = Regex.Replace(text, @"\\sin", "sin");
            text = Regex.Replace(text, @"\\cos", "cos");
            text = Regex.Replace(text, @"\\tan", "tan");
            text = Regex.Replace(text, @"\\max", "max");
            text = Regex.Replace(text, @"\\min", "min");
            text = Regex.Replace(text, @"\\in", "∈");
            text = Regex.Replace(text, @"\\notin", "∉");
            text = Regex.Replace(text, @"\\subset(?!eq)", "⊂");
            text = Regex.Replace(text, @"\\subseteq", "⊆");
            text = Regex.Replace(text, @"\\supset(?!eq)", "⊃");
            text = Regex.Replace(text, @"\\supseteq", "⊇");
            text = Regex.Replace(text, @"\\cap", "∩");
            text = Regex.Replace(text, @"\\cup", "∪");
            text = Regex.Replace(text, @"\\emptyset", "∅");
            text = Regex.Replace(text, @"\\forall", "∀");
            text = Regex.Replace(text, @"\\exists", "∃");

            // Greek letters
            text = Regex.Replace(text, @"\\alpha", "α");
            text = Regex.Replace(text, @"\\beta", "β");
            text = Regex.Replace(text, @"\\gamma", "γ");
            text = Regex.Replace(text, @"\\delta", "δ");
            text = Regex.Replace(text, @"\\epsilon", "ε");
            text = Regex.Replace(text, @"\\zeta", "ζ");
            text = Regex.Replace(text, @"\\eta", "η");
            text = Regex.Replace(text, @"\\theta", "θ");
            text = Regex.Replace(text, @"\\iota", "ι");
            text = Regex.Replace(text, @"\\kappa", "κ");
            text = Regex.Replace(text, @"\\lambda", "λ");
            text = Regex.Replace(text, @"\\mu", "μ");
            text = Regex.Replace(text, @"\\nu", "ν");
            text = Regex.Replace(text, @"\\xi", "ξ");
            text = Regex.Replace(text, @"\\pi", "π");
            text = Regex.Replace(text, @"\\rho", "ρ");
            text = Regex.Replace(text, @"\\sigma", "σ");
            text = Regex.Replace(text, @"\\tau", "τ");
            text = Regex.Replace(text, @"\\upsilon", "υ");
            text = Regex.Replace(text, @"\\phi", "φ");
            text = Regex.Replace(text, @"\\chi", "χ");
            text = Regex.Replace(text, @"\\psi", "ψ");
            text = Regex.Replace(text, @"\\omega", "ω");

            // Uppercase Greek letters
            text = Regex.Replace(text, @"\\Gamma", "Γ");
            text = Regex.Replace(text, @"\\Delta", "Δ");
            text = Regex.Replace(text, @"\\Theta", "Θ");
            text = Regex.Replace(text, @"\\Lambda", "Λ");
            text = Regex.Replace(text, @"\\Xi", "Ξ");
            text = Regex.Replace(text, @"\\Pi", "Π");
            text = Regex.Replace(text, @"\\Sigma", "Σ");
            text = Regex.Replace(text, @"\\Phi", "Φ");
            text = Regex.Replace(text, @"\\Psi", "Ψ");
            text = Regex.Replace(text, @"\\Omega", "Ω");

            // Handle arrows
            text = Regex.Replace(text, @"\\rightarrow", "→");
            text = Regex.Replace(text, @"\\leftarrow", "←");
            text = Regex.Replace(text, @"\\Rightarrow", "⇒");
            text = Regex.Replace(text, @"\\Leftarrow", "⇐");
            text = Regex.Replace(text, @"\\leftrightarrow", "↔");
            text = Regex.Replace(text, @"\\Leftrightarrow", "⇔");

            // Then handle escaped brackets, parentheses, and braces
            text = Regex.Replace(text, @"\\left\(", "(");
            text = Regex.Replace(text, @"\\right\)", ")");
            text = Regex.Replace(text, @"\\left\[", "[");
            text = Regex.Replace(text, @"\\right\]", "]");
            text = Regex.Replace(text, @"\\left\\{", "{");
            text = Regex.Replace(text, @"\\right\\}", "}");

            return text;
        }

    private static void OnMarkdownTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
 {
     if (d is not TextBlock textBlock)
    return;

   string? markdownText = e.NewValue as string;
         textBlock.Inlines.Clear();

   if (!string.IsNullOrEmpty(markdownText))
     {
 // Process markdown with enhanced formatting and proper wrapping
   ProcessMarkdownText(markdownText, textBlock);
}
     else
     {
    // Add something visible when text is null or empty
  textBlock.Inlines.Add(new Run("[Empty or null text]"));
    }
 }

   /// <summary>
        /// Processes markdown text and applies formatting with NO character limits on wrapping
        /// </summary>
 private static void ProcessMarkdownText(string text, TextBlock textBlock)
        {
   try
   {
        // First, handle code blocks separately to extract both language and content
     string codeBlockPattern = @"```[ \t]*([\w#+.-]*)[ \t]*\r?\n(.*?)\r?\n\s*```\r?\n?";
         var codeBlockMatches = Regex.Matches(text, codeBlockPattern, RegexOptions.Singleline);
        
      // Replace code blocks with placeholders and store them with language
         var codeBlocks = new List<(int index, string language, string content)>();
   
         foreach (Match match in codeBlockMatches)
         {
 string language = match.Groups[1].Value;
     string content = match.Groups[2].Value;
       codeBlocks.Add((match.Index, language, content));
   }

      // Replace all code blocks with placeholders
    string processedText = text;
       for (int i = codeBlocks.Count - 1; i >= 0; i--)
  {
var block = codeBlocks[i];
      processedText = processedText.Remove(block.index, codeBlockMatches[i].Length);
  processedText = processedText.Insert(block.index, $"<<<CODE_BLOCK_{i}>>>");
        }

    // Now handle other patterns (LaTeX, bold, inline code)
   string pattern = @"(<<<CODE_BLOCK_\d+>>>|\\\(.*?\\\)|\\\[.*?\\\]|\$\$.*?\$\$|\$(?!\$).*?(?<!\$)\$|\*\*[^\n]*?\*\*|`[^\n]*?`|[^*`<\\$]+|<(?!<<)|\\(?!\(|\[)|\$(?!\$)|[*`])";
       MatchCollection matches = Regex.Matches(processedText, pattern, RegexOptions.Singleline);
            
    // Process each match
     foreach (Match match in matches)
 {
      string item = match.Value;
      if (string.IsNullOrEmpty(item)) continue;
      
// Check if this is a code block placeholder
    if (item.StartsWith("<<<CODE_BLOCK_") && item.EndsWith(">>>"))
 {
   // Extract the index from the placeholder
   string indexStr = item.Substring(14, item.Length - 17);
   if (int.TryParse(indexStr, out int index) && index < codeBlocks.Count)
      {
         var codeBlock = codeBlocks[index];
    string language = codeBlock.language;
       string content = codeBlock.content;
     
    // Add a line break before the code block for better spacing
       textBlock.Inlines.Add(new LineBreak());
    
      // Create a styled code block with a header
 var codeContainer = CreateCodeContainer(content, language);
  textBlock.Inlines.Add(new InlineUIContainer(codeContainer));
       
     // Add a line break after the code block
      textBlock.Inlines.Add(new LineBreak());
        }
 }
   // LaTeX inline: \( ... \) or single $ ... $ (not $$)
   else if ((item.StartsWith("\\(") && item.EndsWith("\\)") && item.Length > 4) ||
            (item.StartsWith("$") && item.EndsWith("$") && !item.StartsWith("$$") && item.Length > 2))
  {
     // LaTeX inline math - render with italic formatting and special styling
   string mathContent = item.StartsWith("\\(") ? item.Substring(2, item.Length - 4) : item.Substring(1, item.Length - 2);
   
     // Convert LaTeX math notation to readable Unicode
       string convertedContent = UnescapeMathNotation(mathContent);
       
 bool isLightMode = IsLightMode();
              
       // Choose colors based on theme
   Color mathColor = isLightMode 
   ? Color.FromRgb(255, 140, 0)     // Darker orange for light mode
     : Color.FromRgb(144, 238, 144);  // Light green for dark mode
      
     Color backgroundColor = isLightMode
 ? Color.FromArgb(30, 255, 140, 0)  // Light orange background for light mode
 : Color.FromArgb(40, 144, 238, 144);  // Light green background for dark mode
              
      // Add math content with specialized math styling
    textBlock.Inlines.Add(new Run(convertedContent) 
  { 
      FontStyle = FontStyles.Italic,
      Foreground = new SolidColorBrush(mathColor),
 Background = new SolidColorBrush(backgroundColor),
    ToolTip = $"LaTeX: {mathContent}" // Add tooltip showing original LaTeX
       });
   }
 // LaTeX display math: \[ ... \] or $$ ... $$
 else if ((item.StartsWith("\\[") && item.EndsWith("\\]") && item.Length > 4) ||
 (item.StartsWith("$$") && item.EndsWith("$$") && item.Length > 4))
   {
   // LaTeX display math - render with larger, centered styling
    string mathContent = item.StartsWith("\\[") ? 
        item.Substring(2, item.Length - 4) : 
 item.Substring(2, item.Length - 4);
      
    // Convert LaTeX math notation to readable Unicode
   string convertedContent = UnescapeMathNotation(mathContent);
 
 bool isLightMode = IsLightMode();
       
             // Choose colors based on theme
              Color mathColor = isLightMode 
     ? Color.FromRgb(255, 140, 0)     // Darker orange for light mode
  : Color.FromRgb(144, 238, 144);  // Light green for dark mode
    
             Color backgroundColor = isLightMode
     ? Color.FromArgb(40, 255, 140, 0)  // Light orange background for light mode
    : Color.FromArgb(60, 144, 238, 144);  // Light green background for dark mode
   
     // Add line breaks before and after display math for centering
     textBlock.Inlines.Add(new LineBreak());
                
  textBlock.Inlines.Add(new Run($"  {convertedContent}  ") 
    { 
    FontStyle = FontStyles.Italic,
  FontWeight = FontWeights.SemiBold,
  Foreground = new SolidColorBrush(mathColor),
       Background = new SolidColorBrush(backgroundColor),
 FontSize = GetCurrentFontSize() * 1.1, // Slightly larger for display math
       ToolTip = $"LaTeX Block: {mathContent}" // Add tooltip showing original LaTeX
});

   textBlock.Inlines.Add(new LineBreak());
 }
     // Bold text
 else if (item.StartsWith("**") && item.EndsWith("**") && item.Length > 4)
 {
     string boldText = item.Substring(2, item.Length - 4);
 
     // Convert LaTeX math notation to readable Unicode
     boldText = UnescapeMathNotation(boldText);
 
     // Use a gradient background for bold text to make it more visible
     var gradientStops = new GradientStopCollection();
     gradientStops.Add(new GradientStop(Color.FromRgb(255, 200, 70), 0));
     gradientStops.Add(new GradientStop(Color.FromRgb(255, 140, 50), 1));
     var bgBrush = new LinearGradientBrush(gradientStops)
     {
         StartPoint = new Point(0, 0),
     EndPoint = new Point(1, 1)
     };
           
  textBlock.Inlines.Add(new Run(boldText) 
{ 
 FontWeight = FontWeights.Bold,
  Background = bgBrush,
  Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33))
     });
 }
          // Inline code using backticks `code`
     else if (item.StartsWith("`") && item.EndsWith("`") && item.Length > 2)
       {
        string inlineCodeText = item.Substring(1, item.Length - 2);
            double fontSize = GetCurrentFontSize();
  
      // Create inline code style with monospace font and background
          textBlock.Inlines.Add(new Run($" {inlineCodeText} ") 
         { 
          FontFamily = new FontFamily("Consolas, Courier New, monospace"),
     Background = new SolidColorBrush(Color.FromRgb(65, 72, 82)),
    Foreground = new SolidColorBrush(Color.FromRgb(255, 223, 128)),
      FontSize = fontSize * 0.93 // Slightly smaller than body text
  });
      }
   // Mixed content with Bold
         else if (item.Contains("**"))
         {
string[] parts = item.Split(new[] { "**" }, StringSplitOptions.None);
    for (int j = 0; j < parts.Length; j++)
   {
       if (j % 2 == 0)
   {
        // Regular text
       if (!string.IsNullOrEmpty(parts[j]))
  {
    // Convert LaTeX math notation to readable Unicode
      string unescapedText = UnescapeMathNotation(parts[j]);
   
       textBlock.Inlines.Add(new Run(unescapedText));
        }
          }
   else
   {
          // Bold text with gradient
            var gradientStops = new GradientStopCollection();
                 gradientStops.Add(new GradientStop(Color.FromRgb(255, 200, 70), 0));
           gradientStops.Add(new GradientStop(Color.FromRgb(255, 140, 50), 1));
        var bgBrush = new LinearGradientBrush(gradientStops)
     {
    StartPoint = new Point(0, 0),
           EndPoint = new Point(1, 1)
         };
         
     // Convert LaTeX math notation to readable Unicode
       string unescapedBoldText = UnescapeMathNotation(parts[j]);
               
  textBlock.Inlines.Add(new Run(unescapedBoldText) 
  { 
              FontWeight = FontWeights.Bold,
      Background = bgBrush,
       Foreground = new SolidColorBrush(Color.FromRgb(33, 33, 33))
    });
        }
  }
  }
  else
  {
        // Regular text
           // Convert LaTeX math notation to readable Unicode
            string unescapedText = UnescapeMathNotation(item);
   
  textBlock.Inlines.Add(new Run(unescapedText));
   }
        }
     }
   catch (Exception)
     {
        // If anything goes wrong, just display the plain text
     textBlock.Inlines.Clear();
        
     // Convert LaTeX math notation to readable Unicode
        string unescapedText = UnescapeMathNotation(text);
      
        textBlock.Inlines.Add(new Run(unescapedText));
   }
        }

        /// <summary>
        /// Creates a custom container for code blocks with a header that includes language and copy button.
        /// Esthetic upgrades: VS Code-like header, subtle border, padded body, copy button with feedback.
        /// </summary>
        private static UIElement CreateCodeContainer(string code, string language)
   {
         // Normalize language for display and syntax highlighting service
     string normalized = NormalizeLanguageForService(language);
     string displayLang = GetDisplayLanguageName(normalized);

            // Main container with a subtle border for depth
      var border = new Border
     {
     Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
      BorderThickness = new Thickness(1),
       CornerRadius = new CornerRadius(6),
           Margin = new Thickness(0, 4, 0, 4),
          Padding = new Thickness(0)
      };

       // Grid to hold header and content
var grid = new Grid();
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
          grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Header panel (VS Code style)
   var headerPanel = new Border
  {
     Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
  Padding = new Thickness(10, 4, 10, 4),
          BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
       BorderThickness = new Thickness(0, 0, 0, 1)
     };
      Grid.SetRow(headerPanel, 0);

          var headerGrid = new Grid();
   headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
         headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

     // Language label (VS Code style with proper font)
       double fontSize = GetCurrentFontSize();
       var languageLabel = new TextBlock
        {
  Text = displayLang,
       // Use monospace font that works better with icons
        FontFamily = new FontFamily("Consolas, Courier New, monospace"),
         FontSize = fontSize * 0.71,
    FontWeight = FontWeights.SemiBold,
     Foreground = new SolidColorBrush(Color.FromRgb(156, 220, 254)), // VS Code blue
            VerticalAlignment = VerticalAlignment.Center
     };
     Grid.SetColumn(languageLabel, 0);

    // Copy button (icon only, VS Code style)
         var copyButton = new Button
    {
           Content = "📋",
Background = new SolidColorBrush(Colors.Transparent),
 Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
    BorderBrush = new SolidColorBrush(Colors.Transparent),
       BorderThickness = new Thickness(0),
    Padding = new Thickness(4, 2, 4, 2),
     FontSize = fontSize * 0.79,
      Cursor = Cursors.Hand,
   Tag = code // Store the code in the button's Tag property
  };
        Grid.SetColumn(copyButton, 1);

    copyButton.MouseEnter += (s, e) =>
     {
       if (s is Button btn)
            {
        btn.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
   }
          };
     copyButton.MouseLeave += (s, e) =>
    {
        if (s is Button btn && btn.Content?.ToString() == "📋")
       {
   btn.Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200));
  }
       };

     copyButton.Click += (s, e) =>
     {
      try
        {
var btn = s as Button;
 if (btn?.Tag is string codeText)
      {
 Clipboard.SetText(codeText);
          var originalContent = "📋";
  btn.Content = "✓";
              btn.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 0));
  
      var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
       timer.Tick += (sender, args) =>
   {
        btn.Content = originalContent;
       btn.Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200));
         timer.Stop();
       };
    timer.Start();
   }
        }
      catch (Exception)
 {
// Silently handle clipboard errors
      }
   };

     // Add elements to header
   headerGrid.Children.Add(languageLabel);
    headerGrid.Children.Add(copyButton);
        headerPanel.Child = headerGrid;

 // Code content panel with padding
var contentPanel = new Border
 {
         Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
        Padding = new Thickness(12, 10, 12, 10)
};
Grid.SetRow(contentPanel, 1);

            // Create syntax highlighted code using TextBlock with FontFamily
var codeTextBlock = new TextBlock
    {
     TextWrapping = TextWrapping.Wrap,
    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
      FontSize = fontSize
      };

   // Apply syntax highlighting to the code, passing through to service
        AddSyntaxHighlightedCode(codeTextBlock, code, normalized);

contentPanel.Child = codeTextBlock;

    // Assemble the complete container
 grid.Children.Add(headerPanel);
       grid.Children.Add(contentPanel);
    border.Child = grid;

 return border;
}

     /// <summary>
  /// Returns a VS Code-like display name from normalized language id.
     /// </summary>
    private static string GetDisplayLanguageName(string normalizedLanguage)
     {
   if (string.IsNullOrWhiteSpace(normalizedLanguage)) return "Code";
            switch (normalizedLanguage.ToLower())
    {
    case "cpp":
    case "c++": return "C++";
      case "cs":
    case "c#":
            case "csharp": return "C#";
      case "javascript":
 case "js": return "JavaScript";
      case "typescript":
  case "ts": return "TypeScript";
            case "python":
            case "py": return "Python";
     case "java": return "Java";
      case "go":
        case "golang": return "Go";
        case "rust":
       case "rs": return "Rust";
        case "php": return "PHP";
     case "ruby":
            case "rb": return "Ruby";
            case "swift": return "Swift";
            case "kotlin":
    case "kt": return "Kotlin";
    case "scala": return "Scala";
            case "c": return "C";
     case "sql": return "SQL";
  
            // For non-code interview types, always show "Code" to maintain consistency
       case "text":
      case "systemdesign":
     case "system_design":
   case "systemdesignfollowup":
                case "system_design_followup":
           case "coding":
 case "code":
        case "technical":
       case "technicalfollowup":
case "technical_followup":
    case "rag":
            case "rag_followup":
 case "ragfollowup":
         case "general":
      return "Code";
          default:
       // If it's a recognized programming language that we normalized, it should be capitalized
    // Otherwise, it's likely an unknown language, so show "Code"
    if (char.IsUpper(normalizedLanguage[0]))
        return normalizedLanguage; // Already capitalized programming language
     return "Code"; // Unknown language, fallback to generic
    }
        }

      private static bool IsLightMode()
    {
   try
       {
       var app = System.Windows.Application.Current;
     if (app?.Resources == null) return false;

         var bgBrush = app.Resources["BackgroundColor"] as System.Windows.Media.SolidColorBrush;
        if (bgBrush != null)
   {
     var color = bgBrush.Color;
         double brightness = (color.R + color.G + color.B) / 3.0;
      return brightness > 128;
       }
  return false;
       }
      catch
    {
   return false;
        }
        }

      private static void AddSyntaxHighlightedCode(TextBlock textBlock, string code, string language)
        {
      // Normalize language for service
         string normalized = NormalizeLanguageForService(language);
      string compareLang = (language ?? string.Empty).ToLower();

      // For non-programming interviews and unknown types, don't apply syntax highlighting - show raw text
     if (string.IsNullOrWhiteSpace(language) ||
       compareLang == "code" ||
       compareLang == "text" ||
compareLang == "plain" ||
  compareLang == "plaintext" ||
    compareLang == "systemdesign" ||
   compareLang == "system_design" ||
 compareLang == "systemdesignfollowup" ||
        compareLang == "system_design_followup" ||
   compareLang == "technical" ||
        compareLang == "technicalfollowup" ||
     compareLang == "technical_followup" ||
                compareLang == "rag" ||
           compareLang == "ragfollowup" ||
        compareLang == "rag_followup" ||
compareLang == "general" ||
 compareLang == "coding")
    {
         // Show plain text without syntax highlighting for these cases
     textBlock.Inlines.Add(new Run(code)
 {
     FontFamily = new FontFamily("Consolas, Courier New, monospace"),
     Foreground = new SolidColorBrush(
   IsLightMode() 
             ? Color.FromRgb(33, 33, 33) 
: Color.FromRgb(212, 212, 212))
     });
      return;
    }

   // Create a temporary FlowDocument to apply highlighting
         var tempDocument = new System.Windows.Documents.FlowDocument();
    try
            {
    // Use the centralized service for all programming languages
    BraroRix.Services.SyntaxHighlightingService.ApplyHighlighting(tempDocument, code, normalized);

    // Transfer highlighted inlines to the TextBlock
      if (tempDocument.Blocks.FirstBlock is System.Windows.Documents.Paragraph paragraph)
  {
   foreach (var inline in paragraph.Inlines.ToList())
  {
      // Preserve the monospace font from the container
      if (inline is System.Windows.Documents.Run run)
          {
   run.FontFamily = new FontFamily("Consolas, Courier New, monospace");
         }
  paragraph.Inlines.Remove(inline);
  textBlock.Inlines.Add(inline);
    }
        }
    else
    {
   // Fallback to plain text with proper font and theme-aware color
   textBlock.Inlines.Add(new Run(code) 
{ 
 FontFamily = new FontFamily("Consolas, Courier New, monospace"),
    Foreground = new SolidColorBrush(IsLightMode() 
  ? Color.FromRgb(33, 33, 33) 
  : Color.FromRgb(212, 212, 212))
});
    }
            }
            catch (Exception)
        {
  // Fallback to plain text if highlighting fails, with theme-aware color
                textBlock.Inlines.Add(new Run(code) 
   { 
        FontFamily = new FontFamily("Consolas, Courier New, monospace"),
        Foreground = new SolidColorBrush(IsLightMode() 
       ? Color.FromRgb(33, 33, 33) 
      : Color.FromRgb(212, 212, 212))
                });
            }
        }
        /// <summary>
        /// Gets the current font size from the main window for consistent scaling (real-time, no cap)
        /// </summary>
        private static double GetCurrentFontSize()
        {
            try
            {
                // Try to get the font size from the main window
                var mainWindow = System.Windows.Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // First try the ChatFontSize property
                    var fontSizeProperty = mainWindow.GetType().GetProperty("ChatFontSize");
                    if (fontSizeProperty != null)
                    {
                        var fontSizeValue = fontSizeProperty.GetValue(mainWindow);
                        if (fontSizeValue is double fontSize && fontSize > 0)
                        {
                            return fontSize;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors and fall back to default
            }

            return 14.0;
        }
        /// <summary>
        /// Normalizes a possibly free-form language string to the exact casing expected by SyntaxHighlightingService
        /// </summary>
        private static string NormalizeLanguageForService(string? language)
        {
            if (string.IsNullOrWhiteSpace(language)) return "Python";
            var trimmed = language.Trim();
            var lower = trimmed.ToLower();

            return lower switch
            {
                "cpp" or "c++" => "C++",
                "cs" or "c#" or "csharp" => "C#",
                "javascript" or "js" => "JavaScript",
                "typescript" or "ts" => "TypeScript",
                "python" or "py" => "Python",
                "java" => "Java",
                "go" or "golang" => "Go",
                "rust" or "rs" => "Rust",
                "php" => "PHP",
                "ruby" or "rb" => "Ruby",
                "swift" => "Swift",
                "kotlin" or "kt" => "Kotlin",
                "scala" => "Scala",
                "c" => "C",
                "sql" => "SQL",
                // Non-programming modes - return "text" to show raw content
                "text" or "plain" or "plaintext" => "text",
                // Interview modes also show raw content
                "systemdesign" or "system_design" => "text",
                "systemdesignfollowup" or "system_design_followup" => "text",
                "coding" or "code" => "text",
                "technical" or "technicalfollowup" or "technical_followup" => "text",
                "rag" or "rag_followup" or "ragfollowup" => "text",
                "general" => "text",
                // Anything else: capitalize the first letter
                _ => char.ToUpper(lower[0]) + lower.Substring(1)
            };
        }

        /// <summary>
        /// Extracts code blocks from markdown text and returns them as separate items
        /// </summary>
        /// <param name="markdownText">The markdown text containing code blocks</param>
        /// <returns>A tuple containing the text without code blocks and a list of extracted code blocks</returns>
        public static (string textWithoutCode, List<CodeBlock> codeBlocks) ExtractCodeBlocks(string? markdownText)
        {
            if (string.IsNullOrEmpty(markdownText))
                return (markdownText, new List<CodeBlock>());

            var codeBlocks = new List<CodeBlock>();
            // Pattern to match code blocks with optional language
            // Supports both ```language\ncode``` and ``` \ncode``` (with space after backticks)
            string codeBlockPattern = @"```([\w#+.-]+)?\s*\n(.*?)\n```";
            
            var matches = Regex.Matches(markdownText, codeBlockPattern, RegexOptions.Singleline);
            
            foreach (Match match in matches)
            {
                string language = match.Groups[1].Success ? match.Groups[1].Value : "text";
                string code = match.Groups[2].Value;
                
                codeBlocks.Add(new CodeBlock(language, code));
            }
            
            // Remove code blocks from the original text
            string textWithoutCode = Regex.Replace(markdownText, codeBlockPattern, "", RegexOptions.Singleline).Trim();
            
            return (textWithoutCode, codeBlocks);
        }

        /// <summary>
        /// Progressive streaming chunk processor - handles complex multi-block scenarios
        /// Detects code blocks within sentences and interspersed content
        /// </summary>
        public static StreamingMarkdownResult ProcessStreamingMarkdown(string streamingText)
        {
            var result = new StreamingMarkdownResult 
            { 
                Segments = new List<StreamingSegment>() 
            };

            if (string.IsNullOrEmpty(streamingText))
                return result;

            int pos = 0;
            
            while (pos < streamingText.Length)
            {
                // Look for next code block start
                int codeStart = streamingText.IndexOf("```", pos);
                
                if (codeStart == -1)
                {
                    // No more code blocks, add remaining text
                    var remainingText = streamingText.Substring(pos);
                    if (!string.IsNullOrEmpty(remainingText))
                    {
                        result.Segments.Add(new StreamingSegment
                        {
                            Type = StreamingSegmentType.Text,
                            Content = remainingText,
                            IsComplete = false
                        });
                    }
                    break;
                }

                // Add text before code block (if any)
                if (codeStart > pos)
                {
                    var textBefore = streamingText.Substring(pos, codeStart - pos);
                    
                    // Clean up text before code - remove trailing newlines
                    textBefore = textBefore.TrimEnd('\r', '\n');
                    
                    if (!string.IsNullOrEmpty(textBefore))
                    {
                        result.Segments.Add(new StreamingSegment
                        {
                            Type = StreamingSegmentType.Text,
                            Content = textBefore,
                            IsComplete = true
                        });
                    }
                }

                // Parse language identifier
                int langStart = codeStart + 3;
                int langEnd = streamingText.IndexOf('\n', langStart);
                
                if (langEnd == -1)
                {
                    // Incomplete code block start
                    var rawContent = streamingText.Substring(codeStart);
                    result.Segments.Add(new StreamingSegment
                    {
                        Type = StreamingSegmentType.CodeBlock,
                        Content = "",
                        Language = "",
                        IsComplete = false,
                        RawContent = rawContent
                    });
                    break;
                }

                var language = streamingText.Substring(langStart, langEnd - langStart).Trim();

                // Find code block end - must be at start of line with proper closing marker
                int endSearchPos = langEnd;
                int codeEnd = -1;
                
                while (endSearchPos < streamingText.Length)
                {
                    var potentialEnd = streamingText.IndexOf('\n', endSearchPos + 1);
                    if (potentialEnd == -1) break;
                    
                    // Check if next line starts with ``` (possibly with leading whitespace)
                    int lineStart = potentialEnd + 1;
                    
                    // Skip leading whitespace on the line
                    while (lineStart < streamingText.Length && 
                           (streamingText[lineStart] == ' ' || streamingText[lineStart] == '\t'))
                    {
                        lineStart++;
                    }
                    
                    // Check for closing backticks
                    if (lineStart + 3 <= streamingText.Length && 
                        streamingText.Substring(lineStart, 3) == "```")
                    {
                        codeEnd = potentialEnd;
                        break;
                    }
                    
                    endSearchPos = potentialEnd;
                }
                
                if (codeEnd == -1)
                {
                    // Code block is in progress (streaming)
                    var codeContent = streamingText.Substring(langEnd + 1);
                    result.Segments.Add(new StreamingSegment
                    {
                        Type = StreamingSegmentType.CodeBlock,
                        Content = codeContent,
                        Language = language,
                        IsComplete = false
                    });
                    break;
                }

                // Extract complete code block content
                var extractedCode = streamingText.Substring(langEnd + 1, codeEnd - langEnd - 1);
                
                result.Segments.Add(new StreamingSegment
                {
                    Type = StreamingSegmentType.CodeBlock,
                    Content = extractedCode,
                    Language = language,
                    IsComplete = true
                });

                // Move past the code block (skip whitespace before closing ```)
                pos = codeEnd + 1;
                while (pos < streamingText.Length && (streamingText[pos] == ' ' || streamingText[pos] == '\t'))
                {
                    pos++;
                }
                pos += 3; // Skip closing ```
                
                // Skip newline after closing ``` if present
                if (pos < streamingText.Length && streamingText[pos] == '\r') pos++;
                if (pos < streamingText.Length && streamingText[pos] == '\n') pos++;
            }

            return result;
        }

        /// <summary>
        /// Processes streaming chunks progressively and returns parsed segments in document order.
        /// Returns interspersed content model (text→code→text→code...).
        /// </summary>
        public static StreamingCodeBlockResult ProcessStreamingCodeBlocks(string streamingText)
        {
            var result = new StreamingCodeBlockResult 
            { 
                PreCodeText = string.Empty,
                CodeBlocks = new List<CodeBlock>(),
                PostCodeText = string.Empty,
                InterspersedSegments = new List<ContentSegment>()
            };

            if (string.IsNullOrEmpty(streamingText))
                return result;

            int pos = 0;
            
            while (pos < streamingText.Length)
            {
                // Find next code block start
                int codeStart = streamingText.IndexOf("```", pos);
                
                if (codeStart == -1)
                {
                    // No more code blocks, add remaining text
                    var remainingText = streamingText.Substring(pos).Trim();
                    if (result.CodeBlocks.Count == 0)
                    {
                        result.PreCodeText = remainingText;
                    }
                    else
                    {
                        result.PostCodeText = remainingText;
                    }
                    
                    if (!string.IsNullOrEmpty(remainingText))
                    {
                        result.InterspersedSegments.Add(ContentSegment.CreateText(remainingText));
                    }
                    break;
                }

                // Add text before code block
                if (codeStart > pos)
                {
                    var textBefore = streamingText.Substring(pos, codeStart - pos);
                    
                    // Clean up text before code - remove trailing newlines and surrounding whitespace
                    textBefore = textBefore.TrimEnd('\r', '\n').Trim();
                    
                    if (!string.IsNullOrEmpty(textBefore))
                    {
                        // Check if this text belongs before the first code block or between blocks
                        if (result.CodeBlocks.Count == 0)
                        {
                            // Text before first code block
                            result.PreCodeText += textBefore;
                        }
                        
                        result.InterspersedSegments.Add(ContentSegment.CreateText(textBefore));
                    }
                }

                // Parse language identifier
                int langStart = codeStart + 3; // After ```
                int langEnd = streamingText.IndexOf('\n', langStart);
                
                if (langEnd == -1)
                {
                    // Code block is still streaming, no language identified yet
                    var codeBlock = new CodeBlock(streamingText.Substring(langStart).Trim(), "");
                    codeBlock.IsComplete = false;
                    result.CodeBlocks.Add(codeBlock);
                    result.InterspersedSegments.Add(ContentSegment.CreateCodeBlock(codeBlock));
                    break;
                }

                var language = streamingText.Substring(langStart, langEnd - langStart).Trim();
                if (string.IsNullOrEmpty(language))
                {
                    language = "text";
                }

                // Find code block end (\n``` marker, possibly indented)
                var closingFence = new Regex(@"\n[ \t]*```").Match(streamingText, langEnd);
                var codeEnd = closingFence.Success ? closingFence.Index : -1;
                if (codeEnd == -1)
                {
                    // Code block is still streaming
                    var codeContent = streamingText.Substring(langEnd + 1);
                    
                    // Special case: Check for double newline (strong indicator of separate text)
                    var doubleNewlineIndex = codeContent.IndexOf("\n\n");
                    if (doubleNewlineIndex != -1)
                    {
                        var codeOnly = codeContent.Substring(0, doubleNewlineIndex);
                        var presumedText = codeContent.Substring(doubleNewlineIndex + 2).Trim();
                        
                        var codeBlock = new CodeBlock(language, codeOnly);
                        codeBlock.IsComplete = false; // Still streaming
                        result.CodeBlocks.Add(codeBlock);
                        result.InterspersedSegments.Add(ContentSegment.CreateCodeBlock(codeBlock));
                        
                        if (!string.IsNullOrEmpty(presumedText))
                        {
                            result.PostCodeText = presumedText; // Still streaming text
                            result.InterspersedSegments.Add(ContentSegment.CreateText(presumedText));
                        }
                        break; // This is still streaming, so return early
                    }
                    else
                    {
                        var codeBlock = new CodeBlock(language, codeContent);
                        codeBlock.IsComplete = false;
                        result.CodeBlocks.Add(codeBlock);
                        result.InterspersedSegments.Add(ContentSegment.CreateCodeBlock(codeBlock));
                    }
                    break;
                }

                // Extract complete code block content
                var extractedCode = streamingText.Substring(langEnd + 1, Math.Max(0, codeEnd - langEnd - 1));
                
                var completeCodeBlock = new CodeBlock(language, extractedCode);
                completeCodeBlock.IsComplete = true;
                result.CodeBlocks.Add(completeCodeBlock);
                result.InterspersedSegments.Add(ContentSegment.CreateCodeBlock(completeCodeBlock));

                // Move past the code block
                pos = codeEnd + closingFence.Length; // Skip past \n```

                // Skip any whitespace/newlines after code block
                if (pos < streamingText.Length && streamingText[pos] == '\r') pos++;
                if (pos < streamingText.Length && streamingText[pos] == '\n') pos++;
            }

            return result;
        }
    }
}
