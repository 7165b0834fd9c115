/*
 * Header bar control whose bindable properties pass each new value to child elements created from
 * the XAML: a back button, a settings button, an app logo and a header label. Each static
 * property-changed callback first checks that the bindable is a PageHeaderView, then writes to the
 * matching child element. The back button and the logo share one slot, so only one of them shows
 * at a time.
 */
using CommunityToolkit.Mvvm.Input;

namespace AuthenticationClient.Helpers.Controls;

public partial class PageHeaderView : ContentView
{
    public PageHeaderView()
    {
        // Creates the named child elements that every property-changed callback writes to.
        InitializeComponent();
    }

    /// <summary>
    /// The callback runs only when the value changes, so until IsBackButtonVisible is first set to
    /// true, the back button and logo keep the visibility given in the XAML.
    /// </summary>
    public static readonly BindableProperty IsBackButtonVisibleProperty =
        BindableProperty.Create(nameof(IsBackButtonVisible), typeof(bool), typeof(bool), default(bool), propertyChanged: backButtonVisibilityChanged);

    public static readonly BindableProperty IsSettingsButtonVisibleProperty =
        BindableProperty.Create(nameof(IsSettingsButtonVisible), typeof(bool), typeof(bool), default(bool), propertyChanged: settingsButtonVisibilityChanged);

    public static readonly BindableProperty HeaderTextProperty =
        BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PageHeaderView), string.Empty, propertyChanged: headerTextChanged);

    public static readonly BindableProperty BackButtonTapCommandProperty =
        BindableProperty.Create(nameof(BackButtonTapCommand), typeof(IRelayCommand), typeof(IRelayCommand), null, propertyChanged: backButtonCommandChanged);

    public static readonly BindableProperty SettingsButtonTapCommandProperty =
        BindableProperty.Create(nameof(SettingsButtonTapCommand), typeof(IRelayCommand), typeof(IRelayCommand), null, propertyChanged: settingsButtonCommandChanged);

    public bool IsBackButtonVisible
    {
        get { return (bool)GetValue(IsBackButtonVisibleProperty); }
        set { SetValue(IsBackButtonVisibleProperty, value); }
    }

    public bool IsSettingsButtonVisible
    {
        get { return (bool)GetValue(IsSettingsButtonVisibleProperty); }
        set { SetValue(IsSettingsButtonVisibleProperty, value); }
    }

    public string HeaderText
    {
        get { return (string)GetValue(HeaderTextProperty); }
        set { SetValue(HeaderTextProperty, value); }
    }

    public IRelayCommand BackButtonTapCommand
    {
        get { return (IRelayCommand)GetValue(BackButtonTapCommandProperty); }
        set { SetValue(BackButtonTapCommandProperty, value); }
    }

    public IRelayCommand SettingsButtonTapCommand
    {
        get { return (IRelayCommand)GetValue(SettingsButtonTapCommandProperty); }
        set { SetValue(SettingsButtonTapCommandProperty, value); }
    }

    /// <summary>
    /// Called by the bindable property system after IsBackButtonVisible changes, with newValue
    /// boxed as a bool.
    /// </summary>
    private static void backButtonVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PageHeaderView view) return;

        if (newValue is bool value)
        {
            view.backImageButton.IsVisible = value;
            // The logo is read back from the button, so it always takes the opposite state:
            // setting true shows the back button and hides the logo, and setting false does the
            // reverse.
            view.appLogoImage.IsVisible = !view.backImageButton.IsVisible;
        }
    }

    private static void backButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PageHeaderView view) return;

        // A null value fails this type test, so clearing the property leaves the button's current
        // command attached.
        if (newValue is IRelayCommand command)
        {
            view.backImageButton.Command = command;
        }
    }

    private static void settingsButtonVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PageHeaderView view) return;

        if (newValue is bool value)
        {
            view.settingsImageButton.IsVisible = value;
        }
    }

    private static void settingsButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PageHeaderView view) return;

        if (newValue is IRelayCommand command)
        {
            view.settingsImageButton.Command = command;
        }
    }

    private static void headerTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PageHeaderView view) return;

        // Any value that is not a string becomes null Text on the label.
        view.headerText.Text = newValue as string;
    }
}
