// Stand-in for InputKit.Maui (not served here): the CheckBox the messages page binds and the
// handler registration MauiProgram calls.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace InputKit.Handlers
{
    public static class HandlerRegisterExtensions
    {
        /// <summary>The CheckBox here is drawn from MAUI's own views, so it needs no handler of its own.</summary>
        public static IMauiHandlersCollection AddInputKitHandlers(this IMauiHandlersCollection handlers) => handlers;
    }
}

namespace InputKit.Shared.Controls
{
    public class CheckBox : ContentView
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay);
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBox), Colors.Black);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(CheckBox), Colors.Black);

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }
    }
}
