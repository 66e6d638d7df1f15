/*
 * Builds a small dialog where the user pastes a conversation and raises Submitted with the trimmed
 * text before closing. The window and its text and buttons come from the Framed helpers, so a
 * running WPF Application with those resource keys is needed. The Suggest button and Ctrl+Enter
 * both go through one validation step that rejects text shorter than two characters. On Loaded the
 * box is filled from the clipboard when it holds text, so a chat copied just before opening needs
 * no extra paste.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Wing.SettingsUI;

/// <summary>Takes a pasted conversation and hands it on for reply suggestions.</summary>
public sealed class PasteChatWindow
{
    public Window Window { get; }

    /// <summary>
    /// Raised at most once per window, with the trimmed text, just before it closes; Cancel, Escape
    /// and a rejected submit never raise it.
    /// </summary>
    public event Action<string>? Submitted;

    public PasteChatWindow(string appName)
    {
        Window = Framed.Make("Paste a chat", 480);

        System.Windows.Controls.StackPanel panel = new() { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Framed.Text("Paste the conversation", "Ink", 16, FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
        // An empty or null appName falls back to the generic wording.
        string intro = !string.IsNullOrEmpty(appName)
            ? $"Copy the messages from {appName} (Ctrl+A, Ctrl+C in the chat), paste them here, and Wing suggests what to say next."
            : "Copy the messages from the chat (Ctrl+A, Ctrl+C), paste them here, and Wing suggests what to say next.";
        panel.Children.Add(Framed.Text(intro, "InkSoft"));

        TextBox box = new()
        {
            Style = (Style)Application.Current.Resources["DarkTextBox"],
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 200,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
        };
        AutomationProperties.SetName(box, "The conversation");
        panel.Children.Add(box);

        // Starts empty and collapsed and becomes visible only after a rejected submit; the Polite
        // live setting lets screen readers announce the text when it appears.
        TextBlock note = Framed.Text("", "Danger", 12, null, new Thickness(0, 6, 0, 0));
        note.Visibility = System.Windows.Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
        panel.Children.Add(note);

        Button cancel = Framed.Button("Cancel");
        // IsCancel lets Escape trigger this button, which closes without raising Submitted.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Window.Close();
        Button send = Framed.Button("Suggest replies", accent: true);

        // Shared by the button and the Ctrl+Enter handler so both paths validate the same way.
        void Submit()
        {
            string chat = box.Text.Trim();
            // Example: "  a \n" trims to "a", length 1, so the note shows and focus returns to the
            // box; "hi" passes. Once shown, the note is never hidden again.
            if (chat.Length < 2) { note.Text = "Paste at least one message first."; note.Visibility = System.Windows.Visibility.Visible; box.Focus(); return; }
            // Handlers run while the window is still open; it closes only after they return.
            Submitted?.Invoke(chat);
            Window.Close();
        }

        send.Click += (_, _) => Submit();
        // PreviewKeyDown sees the key before the TextBox does; because AcceptsReturn is true, an
        // unhandled Ctrl+Enter would also insert a newline.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                e.Handled = true;
                Submit();
            }
        };
        panel.Children.Add(Framed.Text("Ctrl+Enter suggests.", "InkMuted", 11.5, null, new Thickness(0, 6, 0, 0)));
        panel.Children.Add(Framed.Row(cancel, send));
        Window.Content = panel;
        // Start from what's already on the clipboard.
        Window.Loaded += (_, _) =>
        {
            try
            {
                // Selecting all the prefilled text lets a fresh paste or typing replace it in one
                // step.
                if (System.Windows.Clipboard.ContainsText()) { box.Text = System.Windows.Clipboard.GetText(); box.SelectAll(); }
            }
            catch { /* clipboard held by another app */ }
            // Focus is set whether or not the clipboard read succeeded.
            box.Focus();
        };
    }
}
