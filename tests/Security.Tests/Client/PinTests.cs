/*
 * Tests of changing and unblocking the PIN that drive the app's view models against a real card
 * obtained through TestApp. Each view model field is filled the way its entry would fill it, and
 * the view model's validation calls are then run. The tests check whether the command can execute,
 * the error messages, the page the app navigates to, and the card's own PIN state by logging in
 * with the expected PIN. Tests that change or block the card's PIN restore the known PIN in a
 * finally block, so later tests find the card as they expect.
 */
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Settings;
using Common.Helpers;
using Common.Services;
using MacHost;
using Tokens.Models;

namespace Security.Tests.Client;

/// <summary>
/// Changing and unblocking the PIN through the view models as the app joins them, on the card.
/// </summary>
public class PinTests
{
    /// <summary>
    /// The card is expected to hold this PIN when each test starts.
    /// </summary>
    private const string Pin = Tokens.TokenManagerTests.Pin;
    private const string NewPin = "654321";

    /// <summary>
    /// Each field gets both its secure value and its plain text value, followed by the view model's
    /// validation calls; the tests read CanExecute only after Enter returns.
    /// </summary>
    private static void Enter(ChangePin1ViewModel vm, string current, string newPin, string confirm)
    {
        vm.PinCodeEntryValue = SecureStringHelper.ToSecureString(current);
        vm.PinCodeEntryTextValue = current;
        vm.PinCodeTextChanged();
        vm.NewPinCodeEntryValue = SecureStringHelper.ToSecureString(newPin);
        vm.NewPinCodeEntryTextValue = newPin;
        vm.ConfirmPinCodeEntryValue = SecureStringHelper.ToSecureString(confirm);
        vm.ConfirmPinCodeEntryTextValue = confirm;
        vm.ValidateNewPinCode();
    }

    /// <summary>
    /// The page's view model with the card, initialised; the initialisation that navigation starts
    /// in the background is let finish first.
    /// </summary>
    private static ChangePin1ViewModel ChangePinPage(TokenInfo card) => TestApp.Run(async () =>
    {
        var vm = TestApp.Get<ChangePin1ViewModel>();
        await Task.Delay(300);
        vm.ActiveTokenInfo = card;
        await vm.InitializeAsync();
        return vm;
    });

    private static void Block(TokenInfo card)
    {
        // Three wrong logins with "000000" block the PIN. The countdown test below shows the same
        // count: the first try gives "try again", the second gives "one try left", and the third
        // blocks.
        for (int i = 0; i < 3; i++)
        {
            Assert.ThrowsAny<Exception>(() => card.Token.Login(PinType.Authentication, SecureStringHelper.ToSecureString("000000")));
        }
        Assert.True(card.Token.IsPinBlocked(PinType.Authentication));
    }

    [Fact]
    public void ChangedPinWorksOnTheCard()
    {
        var card = TestApp.Card();
        var vm = ChangePinPage(card);
        try
        {
            // Running the command inside TestApp.Run lets the navigation it starts complete, so
            // TestApp.CurrentPage can be checked afterwards.
            TestApp.Run(async () =>
            {
                Enter(vm, Pin, NewPin, NewPin);
                Assert.True(vm.ExecutePinChangeCommand.CanExecute(null));
                await vm.ExecutePinChangeAsync();
            });

            Assert.IsType<ChangePin1ConfirmationPage>(TestApp.CurrentPage);
            Assert.False(vm.PinHasErrors);
            // A login with the new PIN proves that the change reached the card and did not stay in
            // the view model; the logout leaves the card logged out again.
            card.Token.Login(PinType.Authentication, SecureStringHelper.ToSecureString(NewPin));
            card.Token.Logout(PinType.Authentication);
        }
        finally
        {
            // Puts the known PIN back on the card for the tests that follow.
            card.Token.ChangePIN(PinType.Authentication, SecureStringHelper.ToSecureString(NewPin), SecureStringHelper.ToSecureString(Pin));
        }
    }

    /// <summary>
    /// Keys pressed in the PIN entry as the platform reports them: the new text first, then the
    /// cursor and the selection.
    /// </summary>
    [Fact]
    public void EnteredPinFollowsABackspaceInsideAndACancelledSelection()
    {
        TestApp.Run(() =>
        {
            var view = new PinCodeEntryView();
            var entry = view.FindByName<Entry>("passwordEntry");
            // Sets the text before the cursor, the order in which the platform reports a key.
            void Key(string text, int cursor)
            {
                entry.Text = text;
                entry.CursorPosition = cursor;
            }
            // Reads the view's SecureString back as ASCII so it can be compared with the expected
            // digits.
            string Entered() => SecureStringHelper.ProcessSecureString(view.SecurePassword, bytes => System.Text.Encoding.ASCII.GetString(bytes));

            // Each digit is appended with the cursor placed after it, e.g. "123" plus "4" with the
            // cursor at 4, which gives "1234".
            foreach (var digit in "1234") Key(entry.Text + digit, (entry.Text?.Length ?? 0) + 1);
            Assert.Equal("1234", Entered());

            // The cursor sits after "12", and a backspace removes index 1, giving "134" with the
            // cursor at 1; the secure value must lose that same digit.
            entry.CursorPosition = 2;
            Key(entry.Text.Remove(1, 1), 1);
            Assert.Equal("134", Entered());

            // Two characters are selected and the selection is then dropped before the cursor
            // moves to the end (3). Appending "5" must give "1345", so the cancelled selection
            // must not replace anything.
            entry.CursorPosition = 0;
            entry.SelectionLength = 2;
            entry.SelectionLength = 0;
            entry.CursorPosition = 3;
            Key(entry.Text + "5", 4);
            Assert.Equal("1345", Entered());
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ChangeIsEnabledOnlyForValidEntries()
    {
        var vm = ChangePinPage(TestApp.Card());
        TestApp.Run(() =>
        {
            // A five-digit current PIN is rejected.
            Enter(vm, "12345", NewPin, NewPin);
            Assert.False(vm.ExecutePinChangeCommand.CanExecute(null));
            // The new PIN contains a letter.
            Enter(vm, Pin, "65432a", "65432a");
            Assert.False(vm.ExecutePinChangeCommand.CanExecute(null));
            // Nine digits exceed the limit of 6 to 8 stated in the help text below.
            Enter(vm, Pin, "123456789", "123456789");
            Assert.False(vm.ExecutePinChangeCommand.CanExecute(null));
            // The confirmation differs from the new PIN in its last digit.
            Enter(vm, Pin, NewPin, "654322");
            Assert.False(vm.ExecutePinChangeCommand.CanExecute(null));
            // Seven valid digits that match their confirmation enable the command.
            Enter(vm, Pin, "6543210", "6543210");
            Assert.True(vm.ExecutePinChangeCommand.CanExecute(null));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void WrongCurrentPinCountsDownThenLeadsToUnblock()
    {
        var card = TestApp.Card();
        var vm = ChangePinPage(card);
        try
        {
            TestApp.Run(async () =>
            {
                // Three wrong current PINs in a row: the two messages mark two tries left and then
                // one, and the third try blocks the PIN and leads to the unblock page.
                Enter(vm, "000000", NewPin, NewPin);
                await vm.ExecutePinChangeAsync();
                Assert.Equal("Fel kod. Försök igen.", vm.PinErrorMessage);
                Enter(vm, "000000", NewPin, NewPin);
                await vm.ExecutePinChangeAsync();
                Assert.Equal("Fel kod. Du har ett försök kvar innan koden låses.", vm.PinErrorMessage);
                Assert.True(vm.PinHasErrors);
                Enter(vm, "000000", NewPin, NewPin);
                await vm.ExecutePinChangeAsync();
            });

            Assert.IsType<UnblockPin1Page>(TestApp.CurrentPage);
            Assert.True(card.Token.IsPinBlocked(PinType.Authentication));
        }
        finally
        {
            // Unblocking with the PUK sets the PIN back to the known one.
            card.Token.UnblockPIN(PinType.Authentication, SecureStringHelper.ToSecureString(Pin), SecureStringHelper.ToSecureString(Tokens.TokenManagerTests.Puk));
        }
    }

    /// <summary>
    /// Fills the PUK first, then a new PIN and a confirmation that match it, each followed by its
    /// validation call, and returns the view model ready for ExecutePinUnlockAsync.
    /// </summary>
    private static UnblockPin1ViewModel UnblockPage(TokenInfo card, string puk, string newPin) => TestApp.Run(async () =>
    {
        var vm = TestApp.Get<UnblockPin1ViewModel>();
        await Task.Delay(300);
        vm.ActiveTokenInfo = card;
        await vm.InitializeAsync();
        vm.PukCodeEntryValue = SecureStringHelper.ToSecureString(puk);
        vm.PukCodeEntryTextValue = puk;
        vm.ValidatePukCode();
        vm.NewPinCodeEntryValue = SecureStringHelper.ToSecureString(newPin);
        vm.NewPinCodeEntryTextValue = newPin;
        vm.ConfirmPinCodeEntryValue = SecureStringHelper.ToSecureString(newPin);
        vm.ConfirmPinCodeEntryTextValue = newPin;
        vm.ValidateNewPinCode();
        return vm;
    });

    [Fact]
    public void PukUnblocksWithANewPin()
    {
        var card = TestApp.Card();
        // The PIN is blocked first so that the unlock has something to undo.
        Block(card);
        var vm = UnblockPage(card, Tokens.TokenManagerTests.Puk, NewPin);
        try
        {
            TestApp.Run(async () =>
            {
                Assert.True(vm.ExecutePinUnlockCommand.CanExecute(null));
                await vm.ExecutePinUnlockAsync();
            });

            Assert.IsType<UnblockPin1ConfirmationPage>(TestApp.CurrentPage);
            Assert.False(card.Token.IsPinBlocked(PinType.Authentication));
            card.Token.Login(PinType.Authentication, SecureStringHelper.ToSecureString(NewPin));
            card.Token.Logout(PinType.Authentication);
        }
        finally
        {
            // After the unblock the card holds NewPin, so it is changed back to the known PIN.
            card.Token.ChangePIN(PinType.Authentication, SecureStringHelper.ToSecureString(NewPin), SecureStringHelper.ToSecureString(Pin));
        }
    }

    [Fact]
    public void WrongPukShowsItsErrorAndAnUnblockedPinStays()
    {
        var card = TestApp.Card();
        // With the PIN not blocked, an unlock using the correct PUK keeps the current page, and
        // the old PIN still logs in, so the PIN was not replaced.
        var vm = UnblockPage(card, Tokens.TokenManagerTests.Puk, NewPin);
        var page = TestApp.CurrentPage;
        TestApp.Run(vm.ExecutePinUnlockAsync);
        Assert.Same(page, TestApp.CurrentPage);
        card.Token.Login(PinType.Authentication, SecureStringHelper.ToSecureString(Pin));
        card.Token.Logout(PinType.Authentication);

        Block(card);
        try
        {
            // A wrong PUK on a blocked card shows the PUK error and leaves the PIN blocked.
            vm = UnblockPage(card, "87654321", NewPin);
            TestApp.Run(vm.ExecutePinUnlockAsync);
            Assert.Equal("Fel PUK-kod.", vm.PukErrorMessage);
            Assert.True(vm.PukHasErrors);
            Assert.True(card.Token.IsPinBlocked(PinType.Authentication));
        }
        finally
        {
            card.Token.UnblockPIN(PinType.Authentication, SecureStringHelper.ToSecureString(Pin), SecureStringHelper.ToSecureString(Tokens.TokenManagerTests.Puk));
        }
    }

    [Fact]
    public void PopoversOpenAndCloseAndThePukLinkOpensTheConfiguredAddress()
    {
        // The PUK and PIN are left empty because only the popovers and the information link are
        // used.
        var vm = UnblockPage(TestApp.Card(), string.Empty, string.Empty);
        TestApp.Run(async () =>
        {
            vm.OpenPukPopoverTap();
            vm.OpenNewPinPopoverTap();
            Assert.True(vm.IsPukPopoverVisible && vm.IsNewPinPopoverVisible);
            vm.ClosePukPopoverTap();
            vm.CloseNewPinPopoverTap();
            Assert.False(vm.IsPukPopoverVisible || vm.IsNewPinPopoverVisible);
            await vm.GoToPukInformationUrlAsync();
        });
        // The address must equal the configured JalvetorInfoPinLockedUrl; Last() takes the most
        // recent URL the browser recorded.
        Assert.Equal(new Uri(TestApp.Get<ILocalConfigurationService>().JalvetorInfoPinLockedUrl), Essentials.OpenedInBrowser.Last());

        var change = ChangePinPage(TestApp.Card());
        TestApp.Run(() =>
        {
            change.OpenPopoverView();
            Assert.True(change.IsPopoverViewVisible);
            change.ClosePopoverTap();
            Assert.False(change.IsPopoverViewVisible);
            // The help text states the same 6-to-8-digit rule that
            // ChangeIsEnabledOnlyForValidEntries tests.
            Assert.Equal("Koden ska bestå av 6 till 8 siffror.", change.ChangePinHelpText);
            return Task.CompletedTask;
        });
    }
}
