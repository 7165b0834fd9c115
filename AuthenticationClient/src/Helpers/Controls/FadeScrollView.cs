namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// A scroll view whose content fades out at the bottom edge until the reader has scrolled to the
/// end; IsScrolledToBottom (set by ScrollToBottomBehavior) tells that they have.
/// </summary>
public class FadeScrollView : ScrollView
{
    private const double FadedOpacity = 0.6;

    public static readonly BindableProperty IsScrolledToBottomProperty = BindableProperty.Create(nameof(IsScrolledToBottom), typeof(bool), typeof(FadeScrollView), false, BindingMode.OneWayToSource, propertyChanged: OnIsScrolledToBottomChanged);

    public FadeScrollView()
    {
        Opacity = FadedOpacity;
    }

    public bool IsScrolledToBottom
    {
        get => (bool)GetValue(IsScrolledToBottomProperty);
        set => SetValue(IsScrolledToBottomProperty, value);
    }

    private static void OnIsScrolledToBottomChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((FadeScrollView)bindable).Opacity = (bool)newValue ? 1 : FadedOpacity;
    }
}
