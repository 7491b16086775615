/*
 * Decides whether a chat message is shown, from a multi-binding of three values: the message role,
 * a flag for interviewer messages and a flag for interviewee messages. A message is collapsed only
 * when its role is "Interviewer" or "Interviewee" and the matching flag is false. Every other
 * role, and any missing or unready input, resolves to Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraroRix.Converters
{
    public class RoleVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than three values the roles cannot be checked, so the item is shown.
            if (values == null || values.Length < 3)
                return Visibility.Visible;

            // values[0] = message role
            // values[1] = whether interviewer messages are shown
            // values[2] = whether interviewee messages are shown

            if (values[0] == null || values[0] == DependencyProperty.UnsetValue)
                return Visibility.Visible;

            string role = values[0].ToString();
            bool showInterviewer = true;
            bool showInterviewee = true;

            // A flag that is not a bool, including UnsetValue before its binding resolves, keeps
            // its default of true, so those messages stay visible.
            if (values[1] != null && values[1] != DependencyProperty.UnsetValue && values[1] is bool)
                showInterviewer = (bool)values[1];

            if (values[2] != null && values[2] != DependencyProperty.UnsetValue && values[2] is bool)
                showInterviewee = (bool)values[2];

            // Always show AI messages
            if (role == "AI")
                return Visibility.Visible;

            // Interviewer messages - show/hide based on flag
            if (role == "Interviewer" && !showInterviewer)
                return Visibility.Collapsed;

            // Interviewee messages - show/hide based on flag
            if (role == "Interviewee" && !showInterviewee)
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
