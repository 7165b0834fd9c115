/*
 * Drives card registration and card authentication end to end through the app's view models, the
 * enrollment service and RelyingParty, with each test starting from TestApp.Main. RegistrationPage
 * clears the person's credentials on the server and calls CheckPendingRequestsAsync so the app
 * opens RegisterCardPage. The EnterPin overloads mimic typing by setting both the secure and the
 * plain PIN value before running the text-changed command. Authentication tests first enroll the
 * card through Register, then create an order with RelyingParty and reach AuthenticationPage
 * either through an app link or through the pending-request check. Revoked certificates and cut
 * network access are restored in finally blocks, because RelyingParty and Essentials are static
 * and outlive each test.
 */
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Helpers;
using Common.Helpers;
using Common.Services;
using MacHost;
using Microsoft.Maui.Networking;
using Tokens.Models;

namespace Security.Tests.Client;

/// <summary>
/// Registering the card's certificates and authenticating with the card, through the view models
/// and services as the app joins them, against the server stand-in.
/// </summary>
public class RegistrationAndAuthenticationTests
{
    /// <summary>
    /// Identity number the card's certificates belong to. RelyingParty stores credentials and
    /// creates orders under this value, and the main page is expected to show it.
    /// </summary>
    private const string Person = "197001011234";
    /// <summary>
    /// Taken from TokenManagerTests so the correct PIN is defined once. Wrong-PIN cases here use
    /// other values, such as "000000", and "12345", which is one digit short.
    /// </summary>
    private const string Pin = Tokens.TokenManagerTests.Pin;

    /// <summary>
    /// Deleting every credential for Person first makes all the card's certificates count as
    /// unregistered. The message state is reset on the host before navigating, so the wait below
    /// cannot succeed on a RegCardStart left over from an earlier test. The wait polls at most 50
    /// times at 100 ms, about five seconds. If the state never arrives, the view model is returned
    /// anyway and the caller's assertions fail.
    /// </summary>
    private static RegisterCardViewModel RegistrationPage(MainViewModel main)
    {
        RelyingParty.DeleteCredentials(Person);
        var vm = TestApp.Get<RegisterCardViewModel>();
        TestApp.Host.Invoke(() => vm.CurrentMessageState = GenericMessageState.None);
        TestApp.Run(() => main.CheckPendingRequestsAsync());
        Assert.IsType<RegisterCardPage>(TestApp.CurrentPage);
        // The page's initialisation, which navigation starts in the background, is let finish.
        for (int i = 0; i < 50 && vm.CurrentMessageState != GenericMessageState.RegCardStart; i++) Thread.Sleep(100);
        return vm;
    }

    /// <summary>
    /// Sets the SecureString and the visible text together, as the entry would, then runs the
    /// text-changed command, so the view model has reacted to the new PIN before the test checks or
    /// runs AuthenticateCommand.
    /// </summary>
    private static void EnterPin(RegisterCardViewModel vm, string pin)
    {
        vm.PinCodeEntryValue = SecureStringHelper.ToSecureString(pin);
        vm.PinCodeEntryTextValue = pin;
        vm.PinCodeTextChangedCommand.Execute(null);
    }

    [Fact]
    public void UnregisteredCertificatesAreRegisteredWithTheSignaturePin()
    {
        var main = TestApp.Main();
        var vm = RegistrationPage(main);
        // Both certificates are pending because RegistrationPage has just removed every stored
        // credential for Person.
        Assert.Equal(2, vm.PendingRegistrations.Single().UnregisteredCertificates!.Count);

        TestApp.Run(async () =>
        {
            // The command must stay disabled for five digits and become enabled for the full PIN,
            // so both sides of the length rule are checked before registering.
            EnterPin(vm, "12345");
            Assert.False(vm.AuthenticateCommand.CanExecute(null));
            EnterPin(vm, Pin);
            Assert.True(vm.AuthenticateCommand.CanExecute(null));
            // The cast gives access to ExecuteAsync, so the test awaits the whole registration
            // before it looks at the page and the server.
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
        });

        Assert.IsType<MainPage>(TestApp.CurrentPage);
        // Each card certificate, across every PIN type, is reduced to the base64url SHA-256 of its
        // DER bytes, which is the form compared against RelyingParty.Credentials. Both sides are
        // ordered, so only the set has to match, not the order of registration.
        Assert.Equal(main.ActiveTokenInfo!.Certificates!.Values.SelectMany(list => list).Select(c => Base64Helper.Base64UrlEncode(HashHelper.Sha256(c.RawData))).Order(), RelyingParty.Credentials(Person).Order());
    }

    [Fact]
    public void RegistrationErrorsShowTheirStates()
    {
        var main = TestApp.Main();
        var vm = RegistrationPage(main);
        TestApp.Run(async () =>
        {
            // A wrong PIN must show the retry message, empty the typed text and disable the
            // command until a new PIN is entered.
            EnterPin(vm, "000000");
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
        });
        Assert.Equal("Fel kod. Försök igen.", vm.PinErrorMessage);
        Assert.Equal(string.Empty, vm.PinCodeEntryTextValue);
        Assert.False(vm.AuthenticateCommand.CanExecute(null));

        // With no network, registration must stop on the processing page in the no-network state,
        // and its primary button must restart the flow. The finally block restores Internet access
        // even if the run throws.
        Essentials.NetworkAccess = NetworkAccess.None;
        try
        {
            TestApp.Run(async () =>
            {
                EnterPin(vm, Pin);
                await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
            });
        }
        finally
        {
            Essentials.NetworkAccess = NetworkAccess.Internet;
        }
        Assert.IsType<RegisterCardProcessingPage>(TestApp.CurrentPage);
        Assert.Equal(GenericMessageState.GenericNoNetworkConnection, vm.CurrentMessageState);
        Assert.Equal("Försök igen", vm.PrimaryButtonText);
        Assert.Same(vm.RestartFlowCommand, vm.PrimaryButtonCommand);

        // Revoking the first authentication certificate and reopening the page to reset the flow
        // makes the server refuse that activation. The list is trimmed to the revoked certificate,
        // so RegFailed and an empty credential list show that nothing was stored. Revoke with
        // revoked: false undoes the revocation before the asserts.
        var certificate = main.ActiveTokenInfo!.Certificates![PinType.Authentication][0];
        RelyingParty.Revoke(certificate);
        try
        {
            vm = RegistrationPage(main);
            vm.PendingRegistrations.Single().UnregisteredCertificates!.RemoveAll(c => c.Thumbprint != certificate.Thumbprint);
            TestApp.Run(async () =>
            {
                EnterPin(vm, Pin);
                await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
            });
        }
        finally
        {
            RelyingParty.Revoke(certificate, revoked: false);
        }
        Assert.Equal(GenericMessageState.RegFailed, vm.CurrentMessageState);
        Assert.Empty(RelyingParty.Credentials(Person));
    }

    /// <summary>Registers the card's certificates on the server through the enrollment service, as registration does.</summary>
    private static void Register(TokenInfo card)
    {
        // Logs in with the signature PIN for the activations. The finally block logs out even when
        // an activation assertion fails, so the card is not left logged in for the next test.
        var token = card.Token;
        token.Login(PinType.Signature, SecureStringHelper.ToSecureString(Pin));
        try
        {
            // Certificates whose base64url SHA-256 hash is already among the person's credentials
            // are skipped, so calling Register after an earlier test has enrolled the card does
            // not enroll the same certificate again.
            foreach (var certificate in token.GetCertificates(PinType.Signature).Where(c => !RelyingParty.Credentials(Person).Contains(Base64Helper.Base64UrlEncode(HashHelper.Sha256(c.RawData)))))
            {
                // .Result blocks until the async activation finishes. Each certificate is passed
                // with a TokenSignatureHelper built over the logged-in token and that certificate.
                var result = TestApp.Get<IEnrollmentService>().ActivateCertificateAsync(certificate, new TokenSignatureHelper(token, certificate), CancellationToken.None).Result;
                Assert.Equal(EnrollmentRegisterResult.ActivationSuccessful, result);
            }
        }
        finally
        {
            token.Logout(PinType.Signature);
        }
    }

    /// <summary>
    /// Reaches the authentication page in one of two ways. The app link passes the order's
    /// autostart token to the app delegate, then polls for up to ten seconds because the page opens
    /// asynchronously. Otherwise CheckPendingRequestsAsync finds the order created for Person.
    /// </summary>
    private static AuthenticationViewModel AuthenticationPageFor(MainViewModel main, (string OrderRef, string AutoStartToken) order, bool throughAppLink)
    {
        if (throughAppLink)
        {
            TestApp.Host.AppDelegate.OpenUrl(UIKit.UIApplication.SharedApplication, new Foundation.NSUrl($"jalvetor://auth?autostarttoken={order.AutoStartToken}"), new Foundation.NSDictionary());
            var deadline = DateTime.Now.AddSeconds(10);
            while (TestApp.CurrentPage is not AuthenticationPage && DateTime.Now < deadline) Thread.Sleep(100);
        }
        else
        {
            TestApp.Run(() => main.CheckPendingRequestsAsync());
        }
        Assert.IsType<AuthenticationPage>(TestApp.CurrentPage);
        // A fixed pause lets the page finish starting before the test reads and drives its view
        // model.
        Thread.Sleep(300);
        return TestApp.Get<AuthenticationViewModel>();
    }

    /// <summary>
    /// The same typing sequence as the registration overload, for the authentication view model.
    /// </summary>
    private static void EnterPin(AuthenticationViewModel vm, string pin)
    {
        vm.PinCodeEntryValue = SecureStringHelper.ToSecureString(pin);
        vm.PinCodeEntryTextValue = pin;
        vm.PinCodeTextChangedCommand.Execute(null);
    }

    [Fact]
    public void OrderIsSignedOnTheCardAndCompleted()
    {
        var main = TestApp.Main();
        Register(main.ActiveTokenInfo!);
        var order = RelyingParty.CreateOrder(Person, "Testbanken AB", "Logga in på internetbanken");
        var vm = AuthenticationPageFor(main, order, throughAppLink: true);

        // The page must show the organisation and the message exactly as they were given to
        // CreateOrder.
        Assert.Equal(("Testbanken AB", "Logga in på internetbanken"), (vm.AuthSignOrganizationText, vm.AuthSignMessageText));
        TestApp.Run(async () =>
        {
            // A wrong PIN first shows the retry message on the same page, and the correct PIN then
            // signs the order without reopening it.
            EnterPin(vm, "000000");
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
            Assert.Equal("Fel kod. Försök igen.", vm.PinErrorMessage);
            EnterPin(vm, Pin);
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
        });

        // The order completes with the card's first authentication certificate: its base64 DER
        // must equal the certificate RelyingParty recorded for the order.
        Assert.Equal("complete", RelyingParty.OrderStatus(order.OrderRef));
        Assert.Equal(Convert.ToBase64String(main.ActiveTokenInfo!.Certificates![PinType.Authentication][0].RawData), RelyingParty.OrderCertificate(order.OrderRef));
        Assert.IsType<MainPage>(TestApp.CurrentPage);
    }

    [Fact]
    public void SignOrderIsSignedWithTheSignatureCertificateOrCancelled()
    {
        var main = TestApp.Main();
        Register(main.ActiveTokenInfo!);
        var order = RelyingParty.CreateOrder(Person, "Testbanken AB", "Skriv under avtalet", sign: true);
        var vm = AuthenticationPageFor(main, order, throughAppLink: false);

        // sign: true switches the header to the signing wording.
        Assert.Equal("Underskrift begärd av", vm.AuthSignOrganizationHeader);
        TestApp.Run(async () =>
        {
            EnterPin(vm, Pin);
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.AuthenticateCommand).ExecuteAsync(null);
        });
        Assert.Equal("complete", RelyingParty.OrderStatus(order.OrderRef));
        // A signing order must be completed with the signature certificate, not the authentication
        // one.
        Assert.Equal(Convert.ToBase64String(main.ActiveTokenInfo!.Certificates![PinType.Signature][0].RawData), RelyingParty.OrderCertificate(order.OrderRef));

        // A second signing order is opened and cancelled. RelyingParty must then report it as
        // cancelled, the app must return to the main page, and a further pending check must not
        // bring the order back.
        order = RelyingParty.CreateOrder(Person, "Testbanken AB", "Skriv under avtalet", sign: true);
        vm = AuthenticationPageFor(main, order, throughAppLink: false);
        TestApp.Run(() => vm.CancelProcessingCommand.ExecuteAsync(null));

        Assert.Equal("cancelled", RelyingParty.OrderStatus(order.OrderRef));
        Assert.IsType<MainPage>(TestApp.CurrentPage);
        TestApp.Run(() => main.CheckPendingRequestsAsync());
        Assert.IsType<MainPage>(TestApp.CurrentPage);
    }

    [Fact]
    public void RevokedCredentialShowsAuthenticationFailed()
    {
        var main = TestApp.Main();
        Register(main.ActiveTokenInfo!);
        var certificate = main.ActiveTokenInfo!.Certificates![PinType.Authentication][0];
        // The pending check runs while the authentication certificate is revoked. The finally
        // block reverts the revocation before the assertion, so a failing assertion cannot leave
        // it revoked.
        RelyingParty.Revoke(certificate);
        try
        {
            TestApp.Run(() => main.CheckPendingRequestsAsync());
        }
        finally
        {
            RelyingParty.Revoke(certificate, revoked: false);
        }
        Assert.Equal(GenericMessageState.AuthFailed, main.CurrentMessageState);
    }
}
