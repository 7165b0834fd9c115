/*
 * Implements a PIN entry control whose inner Entry does not keep the typed characters once an edit
 * is done: each edit is copied into SecurePassword, and the visible text is then overwritten with
 * the same number of characters from FillSequence. PasswordEntryTextChanged works out the kind of
 * edit (clear, deletion, append, insertion or selection replacement). It uses the old and new
 * text, the cursor, and the selection recorded by PasswordEntryPropertyChanged. Writing the mask
 * back raises a second TextChanged, which only publishes the masked text through PinCodeText and
 * PinCodeTextChangedCommand. The bindable property callbacks push heading, error text, maximum
 * length and error colors to the named child controls, using colors read once from application
 * resources. PasswordEntryCompleted raises PinCodeCompletedCommand unless the previous Completed
 * came less than a second earlier.
 */
using Common.Models;
using CommunityToolkit.Mvvm.Input;

namespace AuthenticationClient.Helpers.Controls;

public partial class PinCodeEntryView
{
    /// <summary>
    /// One second; PasswordEntryCompleted ignores a Completed that comes closer than this to the
    /// previous one.
    /// </summary>
    private readonly TimeSpan doublePressPreventionTimespan = new TimeSpan(0, 0, 1);
    /// <summary>
    /// Keys looked up in Application.Current.Resources by the static constructor; a key that is
    /// missing or maps to something other than a Color leaves its color field null.
    /// </summary>
    private const string JalvetorDustBackgroundResourceName = "JalvetorDustBackground";
    private const string JalvetorOceanResourceName = "JalvetorOcean";
    private const string JalvetorEntryBorderResourceName = "JalvetorEntryBorder";
    private const string JalvetorErrorBaseResourceName = "JalvetorErrorBase";
    private const string JalvetorErrorBackgroundResourceName = "JalvetorErrorBackground";
    /// <summary>
    /// Default for PinCodeMaxDigits, and so the MaxLength the constructor gives the inner entry
    /// before any binding sets another value.
    /// </summary>
    private const int PinCodeDefaultDigits = 12;

    /// <summary>
    /// The visible text is replaced by the first N characters of this sequence, N being the new
    /// text length. It holds 40 characters, so the slice at the end of PasswordEntryTextChanged
    /// needs text of at most 40, which MaxLength has to keep.
    /// </summary>
    private const string FillSequence = "!\"#€%&/()=!\"#€%&/()=!\"#€%&/()=!\"#€%&/()=";
    public static readonly BindableProperty PinHeadingLabelProperty = BindableProperty.Create(nameof(PinHeadingLabel), typeof(string), typeof(PinCodeEntryView), string.Empty, BindingMode.TwoWay, propertyChanged: PinHeadingLabelChanged);
    public static readonly BindableProperty PinCodeMaxDigitsProperty = BindableProperty.Create(nameof(PinCodeMaxDigits), typeof(int), typeof(PinCodeEntryView), PinCodeDefaultDigits, BindingMode.TwoWay, propertyChanged: PinCodeMaxDigitsChanged);
    /// <summary>
    /// Receives the masked text, not the PIN, and is pushed to the binding source only. Its
    /// callback clears the PIN when a non-blank value turns blank.
    /// </summary>
    public static readonly BindableProperty PinCodeTextProperty = BindableProperty.Create(nameof(PinCodeText), typeof(string), typeof(PinCodeEntryView), null, BindingMode.OneWayToSource, propertyChanged: PinCodeTextChanged);
    public static readonly BindableProperty PinErrorTextProperty = BindableProperty.Create(nameof(PinErrorText), typeof(string), typeof(PinCodeEntryView), string.Empty, BindingMode.TwoWay, propertyChanged: PinErrorTextChanged);
    public static readonly BindableProperty PinErrorTextIsVisibleProperty = BindableProperty.Create(nameof(PinErrorTextIsVisible), typeof(bool), typeof(PinCodeEntryView), true, BindingMode.TwoWay, propertyChanged: PinErrorTextIsVisibleChanged);
    public static readonly BindableProperty PinHasErrorsProperty = BindableProperty.Create(nameof(PinHasErrors), typeof(bool), typeof(bool), false, BindingMode.TwoWay, propertyChanged: PinHasErrorsChanged);
    public static readonly BindableProperty PinCodeTextChangedCommandProperty = BindableProperty.Create(nameof(PinCodeTextChangedCommand), typeof(IRelayCommand), typeof(PinCodeEntryView), null, BindingMode.TwoWay);
    public static readonly BindableProperty PinCodeCompletedCommandProperty = BindableProperty.Create(nameof(PinCodeCompletedCommand), typeof(IRelayCommand), typeof(PinCodeEntryView), null, BindingMode.TwoWay);
    /// <summary>
    /// Holds the real characters. The constructor creates the instance, which OneWayToSource passes
    /// to the bound source, and PasswordEntryTextChanged edits it in place.
    /// </summary>
    public static readonly BindableProperty SecurePasswordProperty = BindableProperty.Create(nameof(SecurePassword), typeof(SecureString), typeof(PinCodeEntryView), null, BindingMode.OneWayToSource);

    private static readonly Color JalvetorDustBackground;
    private static readonly Color JalvetorOcean;
    private static readonly Color JalvetorEntryBorder;
    private static readonly Color JalvetorErrorBase;
    private static readonly Color JalvetorErrorBackground;
    /// <summary>
    /// Static, so one timestamp is shared by every instance: a Completed on one view suppresses a
    /// Completed on another within the timespan.
    /// </summary>
    private static DateTime doublePressPreventionDatetime;

    /// <summary>
    /// False between a masked edit and the TextChanged raised by writing the mask back; in that
    /// state the next TextChanged only publishes PinCodeText and sets this back to true.
    /// </summary>
    private bool firstTextChange = true;
    /// <summary>
    /// Selection start and length from the last SelectionLength change. A nonzero length makes the
    /// next edit a selection replacement; both are reset after a replacement, and the length also
    /// on clear.
    /// </summary>
    private int lastSelectionCursorPosition;
    private int lastSelectionLength;

    public string PinHeadingLabel
    {
        get => (string)GetValue(PinHeadingLabelProperty);
        set => SetValue(PinHeadingLabelProperty, value);
    }

    public int PinCodeMaxDigits
    {
        get => (int)GetValue(PinCodeMaxDigitsProperty);
        set => SetValue(PinCodeMaxDigitsProperty, value);
    }

    public string PinCodeText
    {
        get => (string)GetValue(PinCodeTextProperty);
        set => SetValue(PinCodeTextProperty, value);
    }

    public string PinErrorText
    {
        get => (string)GetValue(PinErrorTextProperty);
        set => SetValue(PinErrorTextProperty, value);
    }

    public bool PinErrorTextIsVisible
    {
        get => (bool)GetValue(PinErrorTextIsVisibleProperty);
        set => SetValue(PinErrorTextIsVisibleProperty, value);
    }

    public bool PinHasErrors
    {
        get => (bool)GetValue(PinHasErrorsProperty);
        set => SetValue(PinHasErrorsProperty, value);
    }

    public IRelayCommand PinCodeTextChangedCommand
    {
        get => (IRelayCommand)GetValue(PinCodeTextChangedCommandProperty);
        set => SetValue(PinCodeTextChangedCommandProperty, value);
    }

    public IRelayCommand PinCodeCompletedCommand
    {
        get => (IRelayCommand)GetValue(PinCodeCompletedCommandProperty);
        set => SetValue(PinCodeCompletedCommandProperty, value);
    }

    public SecureString SecurePassword
    {
        get => (SecureString)GetValue(SecurePasswordProperty);
        set => SetValue(SecurePasswordProperty, value);
    }

    /// <summary>
    /// Runs once, on first use of the type, so Application.Current and its resources must exist by
    /// then; later resource changes are not picked up.
    /// </summary>
    static PinCodeEntryView()
    {
        if (Application.Current.Resources.TryGetValue(JalvetorDustBackgroundResourceName, out var dustBackgroundValue))
        {
            JalvetorDustBackground = dustBackgroundValue as Color;
        }

        if (Application.Current.Resources.TryGetValue(JalvetorOceanResourceName, out var oceanValue))
        {
            JalvetorOcean = oceanValue as Color;
        }

        if (Application.Current.Resources.TryGetValue(JalvetorEntryBorderResourceName, out var borderValue))
        {
            JalvetorEntryBorder = borderValue as Color;
        }

        if (Application.Current.Resources.TryGetValue(JalvetorErrorBaseResourceName, out var errorValue))
        {
            JalvetorErrorBase = errorValue as Color;
        }

        if (Application.Current.Resources.TryGetValue(JalvetorErrorBackgroundResourceName, out var errorBackground))
        {
            JalvetorErrorBackground = errorBackground as Color;
        }
    }

    public PinCodeEntryView()
    {
        InitializeComponent();

        // Watches the view's own properties so IsEnabled can be forwarded to the inner entry.
        PropertyChanged += PinCodeEntryViewPropertyChanged;

        pinErrorText.Text = string.Empty;

        passwordEntry.IsPassword = true;
        SecurePassword = new SecureString();
        // PinCodeMaxDigits still holds its default of 12 here; PinCodeMaxDigitsChanged updates
        // MaxLength when a binding sets it later.
        passwordEntry.MaxLength = PinCodeMaxDigits;
        passwordEntry.TextChanged += PasswordEntryTextChanged;
        passwordEntry.PropertyChanged += PasswordEntryPropertyChanged;
        passwordEntry.Completed += PasswordEntryCompleted;
    }

    /// <summary>
    /// Returns before focus is set: the work is queued on the thread pool and then marshalled to
    /// the main thread, so it can be called from any thread.
    /// </summary>
    public void SetFocus()
    {
        Task.Run(async () =>
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                passwordEntry.Focus();
            });
        });
    }

    private static void PinHeadingLabelChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        view.pinHeadingLabel.Text = newValue as string;
    }

    private static void PinCodeMaxDigitsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        view.passwordEntry.MaxLength = (int)newValue;
    }

    private static void PinCodeTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        // Only the change from non-blank to blank acts. Clearing the entry text raises
        // TextChanged, whose clear path also resets the selection length and the re-entry flag.
        if (!string.IsNullOrWhiteSpace(oldValue as string) && string.IsNullOrWhiteSpace(newValue as string))
        {
            view.SecurePassword?.Clear();

            view.passwordEntry.Text = string.Empty;
        }
    }

    private static void PinErrorTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        view.pinErrorText.Text = newValue as string;
    }

    private static void PinErrorTextIsVisibleChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        view.pinErrorText.IsVisible = (bool)newValue;
    }

    private static void PinHasErrorsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PinCodeEntryView view)
        {
            return;
        }

        if (newValue is bool hasErrors)
        {
            // Error colors are applied only while the view is enabled.
            if (hasErrors && view.IsEnabled)
            {
                view.passwordEntry.BackgroundColor = JalvetorErrorBackground;
                view.passwordEntryBorder.Stroke = JalvetorErrorBase;
                view.passwordEntryBorderBottom.Color = JalvetorErrorBase;
            }
            else
            {
                // The else branch runs both when errors are cleared and when a disabled view gets
                // errors. It empties the error label, so a message set before PinHasErrors turns
                // false disappears from the label, while the PinErrorText value itself stays.
                view.passwordEntry.BackgroundColor = view.IsEnabled ? JalvetorDustBackground : Colors.White;
                view.passwordEntryBorder.Stroke = JalvetorEntryBorder;
                view.passwordEntryBorderBottom.Color = JalvetorOcean;

                view.pinErrorText.Text = string.Empty;
            }
        }
    }

    private void PinCodeEntryViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == IsEnabledProperty.PropertyName)
        {
            if (sender is PinCodeEntryView view)
            {
                passwordEntry.IsEnabled = view.IsEnabled;

                if (view.IsEnabled)
                {
                    // Colors are recomputed from PinHasErrors, so enabling the view again restores
                    // the error look if errors are still set.
                    passwordEntry.BackgroundColor = PinHasErrors ? JalvetorErrorBackground : JalvetorDustBackground;
                    passwordEntryBorder.Stroke = PinHasErrors ? JalvetorErrorBase : JalvetorEntryBorder;
                }
                else
                {
                    passwordEntry.BackgroundColor = Colors.White;
                    passwordEntryBorder.Stroke = JalvetorEntryBorder;
                }
            }
        }
    }

    private void PasswordEntryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not Entry entry)
        {
            return;
        }

        // Every selection change is recorded, so a selection the user cancels is not taken for one
        // that the next edit replaces. The platform reports the selection after the text change.
        if (e.PropertyName == Entry.SelectionLengthProperty.PropertyName)
        {
            lastSelectionCursorPosition = entry.CursorPosition;
            lastSelectionLength = entry.SelectionLength;
        }
    }

    private void PasswordEntryTextChanged(object sender, TextChangedEventArgs eventArguments)
    {
        if (sender is not Entry entry)
        {
            return;
        }

        // Clearing the whole text resets the stored PIN, the selection and the flag. It is checked
        // first, so it works even while firstTextChange is false.
        if (!string.IsNullOrEmpty(eventArguments.OldTextValue) && eventArguments.NewTextValue.Length == 0)
        {
            SecurePassword?.Clear();

            PinCodeText = string.Empty;
            PinCodeTextChangedCommand?.Execute(PinCodeText);

            lastSelectionLength = 0;
            firstTextChange = true;

            return;
        }

        // Second event of a masked edit: entry.Text is already the mask, so it is only published.
        if (!firstTextChange)
        {
            PinCodeText = entry.Text;
            PinCodeTextChangedCommand?.Execute(PinCodeText);

            firstTextChange = true;
            return;
        }

        // Positive for typed or pasted text, negative for deletions, zero when a selection is
        // replaced by the same number of characters.
        var characterCountChange = eventArguments.NewTextValue?.Length - (eventArguments.OldTextValue?.Length ?? 0);

        // The reported position is the one before the edit, so the cursor is moved by the length
        // change: one past it after a typed character, one before it after a backspace. If the
        // reported position is beyond the text, it is clamped to the text length and written back
        // to the Entry. The removal and insertion indexes below are derived from this value.
        var currentCursorPosition = entry.CursorPosition;

        if (entry.CursorPosition > entry.Text.Length)
        {
            currentCursorPosition = entry.Text.Length;
            entry.CursorPosition = currentCursorPosition;
        }
        else
        {
            currentCursorPosition = currentCursorPosition + characterCountChange.Value;
        }

        // A deletion with no recorded selection removes the characters before the old cursor. The
        // text is not re-masked, because the remaining characters are already mask characters. A
        // failing RemoveAt is swallowed, which leaves the rest of SecurePassword unchanged.
        if (characterCountChange < 0 && lastSelectionLength == 0)
        {
            // Example: with the cursor at 4, deleting two characters gives a change of -2 and a
            // position of 2. RemoveAt(2) runs twice, removing the old third and then the shifted
            // old fourth character. The flag is set to true because no mask write follows.
            firstTextChange = true;

            // Skipped when SecurePassword is empty, so there is nothing to remove.
            if (SecurePassword?.IsEmpty != true)
            {
                try
                {
                    for (var i = characterCountChange.Value; i < 0; i++)
                    {
                        SecurePassword?.RemoveAt(currentCursorPosition);
                    }
                }
                catch
                {
                    // ignored
                }
            }

            PinCodeText = entry.Text;
            PinCodeTextChangedCommand?.Execute(PinCodeText);

            return;
        }

        // From here every edit ends by writing the mask, which raises the second TextChanged
        // handled above.
        firstTextChange = false;

        // First input into an empty entry, typed or pasted: every character of the new text is
        // appended.
        if (string.IsNullOrEmpty(eventArguments.OldTextValue) && eventArguments.NewTextValue.Length > 0)
        {
            foreach (var character in eventArguments.NewTextValue)
            {
                SecurePassword?.AppendChar(character);
            }
        }
        else if (characterCountChange == 1 && lastSelectionLength == 0 && currentCursorPosition == eventArguments.NewTextValue.Length)
        {
            // Typing at the end. Example: with three characters stored and the cursor at 3, typing
            // one gives a change of 1 and a position of 4, equal to the new length, so new text
            // index 3 is appended.
            foreach (var character in eventArguments.NewTextValue.AsSpan(currentCursorPosition - 1, 1))
            {
                SecurePassword?.AppendChar(character);
            }
        }
        else if (lastSelectionLength == 0)
        {
            try
            {
                // Insertion at the cursor; the inserted text starts at the position minus the
                // change. Example: pasting two characters at cursor 1 into three gives a change of
                // 2, a position of 3 and a start of 1, so new indexes 1 and 2 are inserted at 1
                // and 2. An exception from InsertAt is ignored.
                var insertString = eventArguments.NewTextValue.AsSpan(currentCursorPosition - characterCountChange.Value, characterCountChange.Value);
                var insertTextStart = currentCursorPosition - characterCountChange.Value;

                for (var i = insertTextStart; i < insertTextStart + insertString.Length; i++)
                {
                    SecurePassword?.InsertAt(i, insertString[i - insertTextStart]);
                }
            }
            catch
            {
                // ignored
            }
        }
        else
        {
            // Selection replacement, which also covers deleting a selection; the difference is the
            // new length minus the old length.
            var characterDifference = eventArguments.NewTextValue.Length - eventArguments.OldTextValue.Length;

            if (characterDifference != 0)
            {
                // The span is the replacing text. Example: a selection at 1 of length 2 replaced
                // by one character gives a difference of -1 and a span of (1, 1); RemoveAt(1) runs
                // twice, then InsertAt(1) once. Deleting the selection gives a difference of -2,
                // an empty span, and removal only.
                var replaceSpan = eventArguments.NewTextValue.AsSpan(lastSelectionCursorPosition, lastSelectionLength + characterDifference);

                for (var j = 0; j < lastSelectionLength; j++)
                {
                    try
                    {
                        SecurePassword?.RemoveAt(lastSelectionCursorPosition);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                for (var k = lastSelectionCursorPosition; k < lastSelectionCursorPosition + replaceSpan.Length; k++)
                {
                    SecurePassword?.InsertAt(k, replaceSpan[k - lastSelectionCursorPosition]);
                }
            }
            else
            {
                // The lengths are equal, so the selected characters are overwritten in place.
                var replaceSpan = eventArguments.NewTextValue.AsSpan(lastSelectionCursorPosition, lastSelectionLength);

                for (var i = lastSelectionCursorPosition; i < lastSelectionCursorPosition + replaceSpan.Length; i++)
                {
                    SecurePassword?.SetAt(i, replaceSpan[i - lastSelectionCursorPosition]);
                }
            }

            // Reset so the next edit is not taken as a replacement of the same selection.
            lastSelectionLength = 0;
            lastSelectionCursorPosition = 0;
        }

        // Replaces the real characters with mask characters of the same length, raising
        // TextChanged again while firstTextChange is false.
        entry.Text = FillSequence[0..eventArguments.NewTextValue.Length];
    }

    private void PasswordEntryCompleted(object sender, EventArgs e)
    {
        var now = DateTime.Now;

        // On the first press the static timestamp still holds DateTime.MinValue, so the command
        // runs. The timestamp is updated even when a press is suppressed, so presses at 0 s, 0.5 s
        // and 1.2 s run only the first: 1.2 minus 0.5 is 0.7 s.
        if (now - doublePressPreventionDatetime > doublePressPreventionTimespan)
        {
            // The view itself is the command parameter.
            PinCodeCompletedCommand?.Execute(this);
        }

        doublePressPreventionDatetime = now;
    }
}
