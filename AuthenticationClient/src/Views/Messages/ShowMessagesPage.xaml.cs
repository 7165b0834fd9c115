/*
 * Uses the injected ShowMessagesViewModel as the page's binding context, then has it set up its
 * menu service with this page each time the page appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Messages;

public partial class ShowMessagesPage
{
	public const string ActiveTokenInfoParameter = "activeTokenInfo";
	public const string UserMessagesParameter = "userMessages";
	
	public ShowMessagesPage(ShowMessagesViewModel showMessagesViewModel)
	{
		InitializeComponent();

		BindingContext = showMessagesViewModel;
	}
	
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		
		// If BindingContext has been replaced with another type, the menu service setup is
		// skipped.
		if(BindingContext is ShowMessagesViewModel showMessagesViewModel)
		{
			await showMessagesViewModel.InitializeMenuServiceAsync(this);
		}
	}
}
