/*
 * Turns a GenericMessageState into a localized message with a footer below it. Both bindable
 * properties share OnChanged, so a change to either one rebuilds both labels through Update.
 */
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// Shows the text of a GenericMessageState (resource "Message_" + state) and an optional footer;
/// the state None shows nothing.
/// </summary>
public class GenericMessageView : ContentView
{
    public static readonly BindableProperty StateProperty = BindableProperty.Create(nameof(State), typeof(GenericMessageState), typeof(GenericMessageView), GenericMessageState.None, propertyChanged: OnChanged);
    public static readonly BindableProperty FooterTextProperty = BindableProperty.Create(nameof(FooterText), typeof(string), typeof(GenericMessageView), string.Empty, propertyChanged: OnChanged);

    private readonly Label messageText = new();
    private readonly Label footerText = new();

    public GenericMessageView()
    {
        messageText.SetDynamicResource(StyleProperty, "SubHeadingStyle");
        footerText.SetDynamicResource(StyleProperty, "BodyTextStyle");
        Content = new VerticalStackLayout { Spacing = 10, Children = { messageText, footerText } };
        // Applies the default state None once, so both labels start empty before any binding sets
        // a value.
        Update();
    }

    public GenericMessageState State
    {
        get => (GenericMessageState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string FooterText
    {
        get => (string)GetValue(FooterTextProperty);
        set => SetValue(FooterTextProperty, value);
    }

    private static void OnChanged(BindableObject bindable, object oldValue, object newValue) => ((GenericMessageView)bindable).Update();

    private void Update()
    {
        // The resource key is built from the enum member's name, so state X reads resource
        // Message_X. None shows no message, and on the next line it also hides the footer even
        // when FooterText is set.
        messageText.Text = State == GenericMessageState.None ? string.Empty : Lang.ResourceManager.GetString("Message_" + State, Lang.Culture);
        footerText.Text = State == GenericMessageState.None ? string.Empty : FooterText;
    }
}
