using System.Windows;

namespace GalnoRel.App.Editor;

/// <summary>
/// Asks for one line of text: a name for something, or a word typed to confirm a step that
/// cannot be undone.
/// </summary>
public partial class TextPromptWindow : Window
{
    public TextPromptWindow(string title, string label, string value)
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        ValueBox.Text = value;
        // The suggestion starts selected, so typing replaces it.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    /// <summary>What was typed, untrimmed. It means something only once ShowDialog returned true.</summary>
    public string Value => ValueBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
