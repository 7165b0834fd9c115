/*
 * Backs a popover content view with five bindable properties: title, body and link text, plus
 * close and link-tap commands. Each property's changed callback copies the new value straight onto
 * a named child element created by InitializeComponent. The control's layout comes from those
 * elements rather than from bindings in markup. Setting LinkText also shows or hides the link
 * area. The commands are passed to the close button and the link tap target.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.Diagnostics.CodeAnalysis;

namespace AuthenticationClient.Helpers.Controls
{
    public partial class PopoverView : ContentView
    {
        /// <summary>
        /// All three text properties default to an empty string and bind two-way by default. A
        /// callback runs only when the value actually changes, so until a different value is set,
        /// the child elements keep whatever the markup gives them.
        /// </summary>
        public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(PopoverView), string.Empty, BindingMode.TwoWay, propertyChanged: TitleTextChanged);
        public static readonly BindableProperty BodyTextProperty = BindableProperty.Create(nameof(BodyText), typeof(string), typeof(PopoverView), string.Empty, BindingMode.TwoWay, propertyChanged: BodyTextChanged);
        public static readonly BindableProperty LinkTextProperty = BindableProperty.Create(nameof(LinkText), typeof(string), typeof(PopoverView), string.Empty, BindingMode.TwoWay, propertyChanged: LinkTextChanged);
        /// <summary>
        /// Defaults to null, so the close button gets no command until one is assigned.
        /// </summary>
        public static readonly BindableProperty CloseButtonTapCommandProperty = BindableProperty.Create(nameof(CloseButtonTapCommand), typeof(IRelayCommand), typeof(IRelayCommand), null, BindingMode.TwoWay, propertyChanged: CloseButtonCommandChanged);
        public static readonly BindableProperty LinkTapCommandProperty = BindableProperty.Create(nameof(LinkTapCommand), typeof(IRelayCommand), typeof(IRelayCommand), null, BindingMode.TwoWay, propertyChanged: LinkTapCommandChanged);


        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public string BodyText
        {
            get { return (string)GetValue(BodyTextProperty); }
            set { SetValue(BodyTextProperty, value); }
        }

        public string LinkText
        {
            get { return (string)GetValue(LinkTextProperty); }
            set { SetValue(LinkTextProperty, value); }
        }

        public IRelayCommand CloseButtonTapCommand
        {
            get { return (IRelayCommand)GetValue(CloseButtonTapCommandProperty); }
            set { SetValue(CloseButtonTapCommandProperty, value); }
        }

        public IRelayCommand LinkTapCommand
        {
            get { return (IRelayCommand)GetValue(LinkTapCommandProperty); }
            set { SetValue(LinkTapCommandProperty, value); }
        }

        public PopoverView()
        {
            // Creates the named child elements, such as title, body and popoverCloseButton, that
            // every changed callback writes to.
            InitializeComponent();
        }

        private static void TitleTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Guards the cast, because the static callback receives the owner only as a
            // BindableObject.
            if (bindable is not PopoverView control)
            {
                return;
            }

            control.title.Text = newValue as string;
        }

        private static void BodyTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not PopoverView control)
            {
                return;
            }

            control.body.Text = newValue as string;
        }

        private static void LinkTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not PopoverView control)
            {
                return;
            }

            control.linkText.Text = newValue as string;

            // Show the content if text exists
            if (!string.IsNullOrEmpty(newValue as string))
            {
                control.linkBody.IsVisible = true;
            }
            else
            {
                control.linkBody.IsVisible = false;
            }
        }

        private static void CloseButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not PopoverView control)
            {
                return;
            }

            // A null or non-IRelayCommand value is ignored, so the button keeps its previous
            // command rather than losing it.
            if (newValue is IRelayCommand command)
            {
                control.popoverCloseButton.Command = command;
            }
        }

        private static void LinkTapCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is not PopoverView control)
            {
                return;
            }

            // As with the close button, only a real IRelayCommand replaces the link tap's command;
            // null leaves the old one in place.
            if (newValue is IRelayCommand command)
            {
                control.linkTap.Command = command;
            }
        }
    }
}
