/*
 * Displays a page whose XAML bindings read from the injected SampleViewModel.
 */
namespace AuthenticationClient.Views;

public partial class SamplePage : ContentPage
{
	public SamplePage(AuthenticationClient.ViewModels.SampleViewModel sampleViewModel)
	{
        InitializeComponent();
        // Set after InitializeComponent, so the elements it built inherit this view model.
        BindingContext = sampleViewModel;
    }
}
