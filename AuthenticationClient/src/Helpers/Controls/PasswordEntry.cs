using Common.Models;
using System.ComponentModel;

namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// Keeps the real password in SecurePassword and replaces the visible Text with filler characters
/// of the same length after each edit.
/// </summary>
public class PasswordEntry : Entry
{
    /// <summary>
    /// Filler source is 40 characters long, more than SecurePassword holds.
    /// </summary>
    private const string FillSequence = "!\"#€%&/()=!\"#€%&/()=!\"#€%&/()=!\"#€%&/()=";

    /// <summary>
    /// The most characters a SecureString holds, so the most the entry takes.
    /// </summary>
    private const int MaxPasswordLength = 16;

    public static readonly BindableProperty SecurePasswordProperty =
        BindableProperty.Create(nameof(SecurePassword), typeof(SecureString), typeof(PasswordEntry), default(SecureString));

    public SecureString SecurePassword
    {
        get { return (SecureString)GetValue(SecurePasswordProperty); }
        set { SetValue(SecurePasswordProperty, value); }
    }

    /// <summary>
    /// True when the next TextChanged comes from the user; after this control writes filler into
    /// Text, it is false so that echo event is skipped.
    /// </summary>
    private bool firstTextChange = true;
    private int lastSelectionCursorPosition;
    private int lastSelectionLength;

    public PasswordEntry()
    {
        IsPassword = true;
        MaxLength = MaxPasswordLength;
        SecurePassword = new SecureString();

        TextChanged += PasswordEntry_TextChanged;
        PropertyChanged += PasswordEntry_PropertyChanged;
    }

    private void PasswordEntry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var entry = sender as Entry;

        // Every selection change is recorded, so a selection the user cancels is not taken for one
        // that the next edit replaces.
        if (e.PropertyName == SelectionLengthProperty.PropertyName)
        {
            lastSelectionCursorPosition = entry.CursorPosition;
            lastSelectionLength = entry.SelectionLength;
        }
    }

    private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs eventArguments)
    {
        var entry = sender as Entry;

        // If new Value is empty. We know that it should have been empty because
        // we empty Text before. So we empty secura string as well
        if (eventArguments.NewTextValue.Length == 0)
        {
            SecurePassword.Clear();
            lastSelectionLength = 0;
            firstTextChange = true;
            return;
        }

        // Skips the TextChanged raised by the filler assignment below and re-arms for the next
        // user edit.
        if (!firstTextChange)
        {
            firstTextChange = true;
            return;
        }

        // Net length change, e.g. old 5, new 4 gives -1, old 3, new 6 gives 3.
        var charsAdded = eventArguments.NewTextValue?.Length - (eventArguments.OldTextValue?.Length ?? 0);

        // If chars have been removed at the time when we weren't selecting anythin
        // Then we should remove them at the cursor position
        if (charsAdded < 0 && lastSelectionLength == 0)
        {
            firstTextChange = true;

            for (var i = charsAdded; i < 0 && !SecurePassword.IsEmpty; i++)
                SecurePassword.RemoveAt(CursorPosition);

            return;
        }

        // If one char have been added because the user have typed a new char
        // we should add that character to the secure string
        else
        {
            // Set before writing Text, so the resulting echo event is ignored.
            firstTextChange = false;

            // In case of paste, we can't add to currorPosition (beacause cursor position is 0 in this case)
            // so we need to add whole text to secure string
            if (string.IsNullOrEmpty(eventArguments.OldTextValue) && eventArguments.NewTextValue.Length > 1)
            {
                var text = eventArguments.NewTextValue.AsSpan();
                for (var i = 0; i < text.Length; i++)
                {
                    var letter = text[i];
                    SecurePassword.AppendChar(letter);
                }
            }
            else if (charsAdded == 1 && lastSelectionLength == 0 && entry.CursorPosition == eventArguments.NewTextValue.Length)
            {
                var text = eventArguments.NewTextValue.AsSpan(entry.CursorPosition - 1, 1);
                for (var i = 0; i < text.Length; i++)
                {
                    var letter = text[i];
                    SecurePassword.AppendChar(letter);
                }
            }
            else
            {
                // If we had selection, then we change text at the selection point
                if (lastSelectionLength == 0)
                {
                    // Inserted characters end at the cursor, e.g. cursor 6 after adding 3 means
                    // they occupy indexes 3 to 5.
                    var text = eventArguments.NewTextValue.AsSpan(entry.CursorPosition - charsAdded.Value, charsAdded.Value);
                    var start = entry.CursorPosition - charsAdded.Value;
                    for (var i = start; i < start + text.Length; i++)
                        SecurePassword.InsertAt(i, text[i - start]);
                }

                // If we have some selection and char been added, that mean that exsting selection have been replaced
                // and we want to replce the selection with the new text
                // If we have some selection and the lenght are the same, then we overwrite text with the new selection
                else
                {
                    var charDiff = eventArguments.NewTextValue.Length - eventArguments.OldTextValue.Length;
                    if (charDiff != 0)
                    {
                        // Replacement text spans the old selection length plus the net change,
                        // e.g. selection 4 replaced by 1 char gives 4 + (-3) = 1.
                        var text = eventArguments.NewTextValue.AsSpan(lastSelectionCursorPosition, lastSelectionLength + charDiff);

                        for (var i = 0; i < lastSelectionLength; i++)
                            SecurePassword.RemoveAt(lastSelectionCursorPosition);

                        for (var i = lastSelectionCursorPosition; i < lastSelectionCursorPosition + text.Length; i++)
                            SecurePassword.InsertAt(i, text[i - lastSelectionCursorPosition]);
                    }
                    else
                    {
                        var text = eventArguments.NewTextValue.AsSpan(lastSelectionCursorPosition, lastSelectionLength);
                        for (var i = lastSelectionCursorPosition; i < lastSelectionCursorPosition + text.Length; i++)
                            SecurePassword.SetAt(i, text[i - lastSelectionCursorPosition]);
                    }

                    // Selection is consumed by this edit, so later edits go through the
                    // no-selection paths.
                    lastSelectionLength = 0;
                    lastSelectionCursorPosition = 0;
                }
            }

            // Replaces the visible text with filler of the same length, which keeps cursor
            // arithmetic on later edits aligned with SecurePassword. Filler equal to the text
            // raises no echo event, so the flag is re-armed here as well.
            entry.Text = FillSequence.Substring(0, eventArguments.NewTextValue.Length);
            firstTextChange = true;
        }
    }
}
