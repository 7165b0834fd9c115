/*
 * A dropdown control: it shows the chosen item's text and, when toggled, opens a list in a modal
 * page placed over the control. ToggleDropdownAsync builds a ListView inside a shadowed border,
 * places it above or below the control depending on which half of the page the control sits in,
 * and pushes it as a modal. A list pick or a tap outside the menu calls CompressDropdown, which
 * restores the chevron and border and pops the modal. SelectedItem and SelectedIndex changes
 * update the shown text by reading, through reflection, the property named by ItemDisplayBinding's
 * path, so that binding must be set as a Binding before items are shown or selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Application = Microsoft.Maui.Controls.Application;
using Grid = Microsoft.Maui.Controls.Grid;
using Line = Microsoft.Maui.Controls.Shapes.Line;
using Rectangle = Microsoft.Maui.Controls.Shapes.Rectangle;

namespace AuthenticationClient.Helpers.Controls;

public partial class DropdownControl : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Icon names assigned to ToggleImage: up while the menu is open, down once CompressDropdown
    /// closes it.
    /// </summary>
    private const string ChevronUpIcon = "chevron_up.png";
    private const string ChevronDownIcon = "chevron_down.png";
    private const string BodyTextStyle = "BodyTextStyle";
    /// <summary>
    /// Assumed height of one row, used only to size the menu: for example, 4 items give 4 * 55 + 10
    /// = 230 units.
    /// </summary>
    private const int RowItemHeight = 55;
    private const double DropdownListLeftMargin = 0;
    private const double DropdownListTopMargin = 10;
    private const double DropdownListRightMargin = 0;
    private const double DropdownListBottomMargin = 0;
    private const float DropdownShadowOpacity = 0.3f;
    private const double DropdownShadowXOffset = 0;
    private const double DropdownShadowYOffset = 2;
    private const float DropdownShadowRadius = 5f;
    private const double TemplateLabelLeftMargin = 15;
    private const double TemplateLabelTopMargin = 8;
    private const double TemplateLabelRightMargin = 20;
    private const double TemplateLabelBottomMargin = 8;
    private const double TemplateBorderMargin = 2;
    private const double TemplateBorderNoMargin = 0;
    private const double BackgroundLayoutXPosition = 0;
    private const double BackgroundLayoutYPosition = 0;
    private const double BackgroundLayoutWidth = 1;
    private const double BackgroundLayoutHeight = 1;
    private const string TransparentColorValue = "#01000000";
    /// <summary>
    /// Sentinel meaning no selection; OnSelectedIndexChanged clears the shown text when it sees it.
    /// </summary>
    private const int NoneSelectedIndexValue = -1;

    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList),
        typeof(DropdownControl), default(IList));
    /// <summary>
    /// Two-way, so a pick made in the popup list flows back to the bound view model.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object),
        typeof(DropdownControl), default, BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);
    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int),
        typeof(DropdownControl), NoneSelectedIndexValue, propertyChanged: OnSelectedIndexChanged);
    public static readonly BindableProperty AccentColorProperty = BindableProperty.Create(nameof(AccentColor), typeof(Color),
        typeof(DropdownControl), default, propertyChanged: OnAccentColorChanged);
    public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color),
        typeof(DropdownControl), default, propertyChanged: OnBorderColorChanged);

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public Color BorderColor
    {
        get => (Color)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public IList ItemsSource
    {
        get => (IList)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }
    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>
    /// A plain property, not bindable; every use casts it to Binding and reads only its Path.
    /// </summary>
    public BindingBase ItemDisplayBinding { get; set; }

    public DropdownControl()
    {
        InitializeComponent();
    }

    [RelayCommand]
    public async Task ToggleDropdownAsync()
    {
        Style bodyTextStyle = null;

        // If the style is not in the application resources, bodyTextStyle stays null and the row
        // labels get no style.
        if (Application.Current.Resources.TryGetValue(BodyTextStyle, out var style))
        {
            bodyTextStyle = (Style)style;
        }

        ListView dropdownListView = new()
        {
            Margin = new Thickness(DropdownListLeftMargin, DropdownListTopMargin, DropdownListRightMargin, DropdownListBottomMargin),
            HasUnevenRows = true,
            SeparatorVisibility = SeparatorVisibility.None,
            ItemsSource = ItemsSource,
            ItemTemplate = new DataTemplate(() =>
            {
                var textCell = new Label
                {
                    Margin = new Thickness(TemplateLabelLeftMargin, TemplateLabelTopMargin, TemplateLabelRightMargin, TemplateLabelBottomMargin),
                    Style = bodyTextStyle,
                };
                // Each row binds its label to the same property path used for the collapsed
                // display text, so list and field show the same value.
                textCell.SetBinding(Label.TextProperty, ((Binding)ItemDisplayBinding).Path);

                var border = new Border
                {
                    Margin = TemplateBorderMargin,
                    Stroke = Colors.Transparent,
                    BackgroundColor = BackgroundColor,
                    Content = textCell
                };

                var grid = new Grid();
                grid.Add(border);

                return new ViewCell() { View = grid };
            })
        };

        // Preselects the current item. This happens before ItemSelected is subscribed, so setting
        // it does not close the menu at once.
        if (SelectedItem != null)
        {
            dropdownListView.SelectedItem = SelectedItem;
        }

        Border popup = new()
        {
            Stroke = base.BackgroundColor,
            StrokeThickness = 2,
            StrokeShape = new Rectangle { },
            BackgroundColor = base.BackgroundColor,
            Content = dropdownListView
        };

        // The outer border carries the shadow and wraps the inner border that holds the list.
        Border menuFrame = new()
        {
            Stroke = base.BackgroundColor,
            StrokeThickness = TemplateBorderNoMargin,
            StrokeShape = new Rectangle { },
            BackgroundColor = base.BackgroundColor,
            Shadow = new Shadow
            {
                Opacity = DropdownShadowOpacity,
                Offset = new Point(DropdownShadowXOffset, DropdownShadowYOffset),
                Radius = DropdownShadowRadius,
            },
            Content = popup,
        };

        // Position is relative to the page; the current page's padding is added below so the menu
        // lines up within the modal page's layout.
        var dropdownScreenCoords = GetScreenCoords(dropdownGrid);
        var padding = Shell.Current.CurrentPage.Padding;
        var menuHeight = (RowItemHeight * ItemsSource.Count) + DropdownListTopMargin;
        // Opens upward when the control's top lies in the lower half of the page: with page height
        // 800, Y 500, top padding 0 and 4 items, the menu's top is 500 - 230 = 270.
        if (dropdownScreenCoords.Y > Shell.Current.CurrentPage.Height / 2)
        {
            //Show list above dropdown
            AbsoluteLayout.SetLayoutBounds(menuFrame, new Rect(
                dropdownScreenCoords.X + padding.Left,
                dropdownScreenCoords.Y + padding.Top - menuHeight,
                dropdownGrid.Width,
                menuHeight));
        }
        else
        {
            //Show list below dropdown
            AbsoluteLayout.SetLayoutBounds(menuFrame, new Rect(
                dropdownScreenCoords.X + padding.Left,
                dropdownScreenCoords.Y + padding.Top + dropdownGrid.Height,
                dropdownGrid.Width,
                menuHeight));
        }

        // No proportional flags, so the bounds set above are absolute units.
        AbsoluteLayout.SetLayoutFlags(menuFrame, AbsoluteLayoutFlags.None);

        dropdownListView.ItemSelected += DropdownListViewItemSelected;

        VerticalStackLayout backgroundLayout = new();

        // With all flags proportional, bounds 0,0,1,1 stretch this layer over the whole page. It
        // is added before menuFrame, so it sits behind the menu and catches taps outside it.
        AbsoluteLayout.SetLayoutBounds(backgroundLayout, new Rect(
            BackgroundLayoutXPosition,
            BackgroundLayoutYPosition,
            BackgroundLayoutWidth,
            BackgroundLayoutHeight));
        AbsoluteLayout.SetLayoutFlags(backgroundLayout, AbsoluteLayoutFlags.All);

        var backgroundTapRecognizer = new TapGestureRecognizer();
        backgroundTapRecognizer.Tapped += BackgroundLayoutRecognizerTapped;
        backgroundLayout.GestureRecognizers.Add(backgroundTapRecognizer);

        // The chevron points up and the focus border is hidden while the menu is open;
        // CompressDropdown reverses both.
        ToggleImage = ChevronUpIcon;
        focusBorder.Stroke = Colors.Transparent;

        ContentPage popupPage = new()
        {
            Content = new AbsoluteLayout
            {
                Children =
                    {
                        backgroundLayout,
                        menuFrame
                    }
            },
            BackgroundColor = Color.FromArgb(TransparentColorValue)
        };

        // Pushed without animation, on the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () => await Shell.Current.Navigation.PushModalAsync(popupPage, false));
    }

    /// <summary>
    /// Raises PropertyChanged and returns true only when the value actually changes; an equal value
    /// is ignored.
    /// </summary>
    private bool SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(property, value))
        {
            return false;
        }

        property = value;
        RaisePropertyChanged(propertyName);
        return true;
    }
    protected void RaisePropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private string toggleImage = ChevronDownIcon;
    public string ToggleImage
    {
        get => toggleImage;
        set => SetProperty(ref toggleImage, value);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Sums the X/Y offsets of each ancestor, but never adds a ScrollView's or Grid's offset as a
    /// parent. A Grid's offset is added only when the walk steps up from that Grid itself, so a
    /// Grid where the walk starts is not counted at the start.
    /// </summary>
    private Point GetScreenCoords(View view)
    {
        // A Grid start point counts as (0,0). Example: dropdownGrid at (5,30) inside a StackLayout
        // at (0,100) gives (0,0), then +(0,100) for the StackLayout, then +(5,30) for stepping up
        // from the Grid = (5,130).
        var absoluteCoords = view is Grid ? new Point() : new Point(view.X, view.Y);
        while (view.Parent is View parentView)
        {
            if (parentView is not (ScrollView or Grid))
            {
                absoluteCoords = absoluteCoords.Offset(parentView.X, parentView.Y);
            }
            if (view is Grid parentGrid)
            {
                absoluteCoords = absoluteCoords.Offset(parentGrid.X, parentGrid.Y);
            }
            view = parentView;
        }
        return absoluteCoords;
    }

    private static string GetItemValue(object item, string propertyName)
    {
        // A null item or a missing property gives null, and a value that is not a string also
        // gives null through the as cast. Callers turn null into an empty string.
        PropertyInfo itemProperty = item?.GetType().GetProperty(propertyName);
        return itemProperty?.GetValue(item) as string;
    }

    private void DropdownListViewItemSelected(object sender, SelectedItemChangedEventArgs selectedItemChangedEventArgs)
    {
        var itemSelected = sender as ListView;

        // A reference comparison, so picking the item already selected does not reassign it, but
        // the menu still closes.
        if (SelectedItem != itemSelected.SelectedItem)
        {
            SelectedItem = itemSelected.SelectedItem;
        }
        
        CompressDropdown();
    }

    private void BackgroundLayoutRecognizerTapped(object sender, TappedEventArgs tappedEventArgs)
    {
        CompressDropdown();
    }

    private void CompressDropdown()
    {
        // The closing work runs on the main thread, because it changes UI state and pops the modal
        // page without animation.
        Task.Run(async () =>
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                ToggleImage = ChevronDownIcon;
                // Restores the stroke hidden at open time to the current BorderColor.
                focusBorder.Stroke = BorderColor;
                await Shell.Current.Navigation.PopModalAsync(false);
                return;
            });
        });
    }

    private static void OnBorderColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DropdownControl control)
        {
            return;
        }

        // Both borders share the one colour. focusBorder is also reset to it whenever the menu
        // closes.
        control.focusBorder.Stroke = (Color)newValue;
        control.entryBorder.Stroke = (Color)newValue;
    }

    private static void OnAccentColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DropdownControl control)
        {
            return;
        }

        control.accentLine.BackgroundColor = (Color)newValue;
    }

    private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DropdownControl control)
        {
            return;
        }

        // The text comes from the new item's property named by the binding path; a null item shows
        // empty text.
        string displayText = GetItemValue(newValue, ((Binding)control.ItemDisplayBinding).Path);

        control.dropDownDisplayName.Text = displayText ?? string.Empty;
    }

    private static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // With no ItemsSource yet, an index change is ignored and the shown text is not updated
        // later when items arrive.
        if (bindable is not DropdownControl control || control?.ItemsSource is null)
        {
            return;
        }

        if ((int)newValue == NoneSelectedIndexValue)
        {
            control.dropDownDisplayName.Text = string.Empty;
            return;
        }

        // Looks up the item by position, so the index must be within 0 to Count - 1. Only the
        // shown text changes; SelectedItem is not updated from the index.
        string displayText = GetItemValue(control?.ItemsSource[(int)newValue], ((Binding)control.ItemDisplayBinding).Path);

        control.dropDownDisplayName.Text = displayText ?? string.Empty;
    }
}
