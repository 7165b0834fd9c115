/*
 * Animates a three-dot busy indicator: while IsRunning is true, a dispatcher timer fires every 300
 * ms and OnTick lights one dot at full opacity while the others stay dimmed. Turning IsRunning on
 * creates the timer the first time and attaches OnTick. Turning it off stops the timer, detaches
 * the handler and dims every dot, so starts and stops may alternate.
 */
using Microsoft.Maui.Controls.Shapes;

namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// Three dots in DotColor that light up in turn while IsRunning.
/// </summary>
public class DotActivityIndicatorView : ContentView
{
    private const int DotCount = 3;
    private const double DotSize = 14;
    private const double DimmedOpacity = 0.3;
    private static readonly TimeSpan StepInterval = TimeSpan.FromMilliseconds(300);

    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(DotActivityIndicatorView), false, propertyChanged: OnIsRunningChanged);
    public static readonly BindableProperty DotColorProperty = BindableProperty.Create(nameof(DotColor), typeof(Color), typeof(DotActivityIndicatorView), Colors.Gray, propertyChanged: OnDotColorChanged);

    private readonly List<Ellipse> dots = new();
    private IDispatcherTimer? timer;
    private int step;

    public DotActivityIndicatorView()
    {
        // Spacing equal to DotSize leaves a gap as wide as one dot between neighbours.
        var layout = new HorizontalStackLayout { Spacing = DotSize, HorizontalOptions = LayoutOptions.Center };
        for (int i = 0; i < DotCount; i++)
        {
            // Fill takes the default gray here, since no property has been set yet. Later DotColor
            // changes reach the dots through OnDotColorChanged.
            var dot = new Ellipse { WidthRequest = DotSize, HeightRequest = DotSize, Fill = DotColor, Opacity = DimmedOpacity };
            dots.Add(dot);
            layout.Children.Add(dot);
        }
        Content = layout;
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public Color DotColor
    {
        get => (Color)GetValue(DotColorProperty);
        set => SetValue(DotColorProperty, value);
    }

    private static void OnDotColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        foreach (var dot in ((DotActivityIndicatorView)bindable).dots)
        {
            dot.Fill = (Color)newValue;
        }
    }

    private static void OnIsRunningChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (DotActivityIndicatorView)bindable;
        if ((bool)newValue)
        {
            view.timer ??= view.Dispatcher.CreateTimer();
            view.timer.Interval = StepInterval;
            view.timer.Tick += view.OnTick;
            view.timer.Start();
        }
        else if (view.timer != null)
        {
            view.timer.Stop();
            view.timer.Tick -= view.OnTick;
            view.dots.ForEach(dot => dot.Opacity = DimmedOpacity);
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // step is not reset on stop, so a restart carries on from the last lit dot. From the start
        // value 0, the first tick lights the second dot, then the third, then the first (1, 2, 0,
        // …).
        step = (step + 1) % DotCount;
        for (int i = 0; i < DotCount; i++)
        {
            dots[i].Opacity = i == step ? 1 : DimmedOpacity;
        }
    }
}
