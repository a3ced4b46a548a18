/*
 * Shows a chat log in which the technician's own messages and the customer's messages become
 * bubbles in a stacked panel. Enter and the Send button both go through Send. Send trims the text,
 * draws the bubble locally, then passes the text to the callback given at construction and clears
 * the box. Customer text arrives through AddIncoming and uses the same drawing path, which hides
 * the empty hint and scrolls to the newest message.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TelriLio.Technician;

/// <summary>In-session text chat with the customer.</summary>
public partial class ChatWindow : Window
{
    private readonly Action<string> _onSend;

    /// <param name="onSend">Called with the trimmed text when the tech sends a message.</param>
    public ChatWindow(Action<string> onSend)
    {
        InitializeComponent();
        _onSend = onSend;
        Loaded += (_, _) => Input.Focus();
    }

    private void Send_Click(object sender, RoutedEventArgs e) => Send();

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Send();
    }

    private void Send()
    {
        var t = Input.Text.Trim();
        // Whitespace-only input such as "   " trims to length zero, so nothing is drawn or sent
        // and the box keeps its text.
        if (t.Length == 0) return;
        AddBubble(t, mine: true);
        _onSend(t);
        Input.Clear();
    }

    /// <summary>Add a message received from the customer.</summary>
    public void AddIncoming(string text) => AddBubble(text, mine: false);

    private void AddBubble(string text, bool mine)
    {
        EmptyHint.Visibility = Visibility.Collapsed;
        var bubble = new System.Windows.Controls.Border
        {
            Background = mine ? (System.Windows.Media.Brush)Application.Current.Resources["Accent"] : (System.Windows.Media.Brush)Application.Current.Resources["Surface"],
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(0, 3, 0, 3),
            MaxWidth = 240,
            HorizontalAlignment = mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = mine ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)Application.Current.Resources["Ink"]
            }
        };
        Messages.Children.Add(bubble);
        Scroll.ScrollToEnd();
    }
}
