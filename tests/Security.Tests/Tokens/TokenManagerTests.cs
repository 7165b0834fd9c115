/*
 * Runs TokenManager against the single SoftHSM card, through the same local configuration the app
 * uses. Each test reaches the card through Card, which lists the token on the app's UI loop and
 * initializes the manager first if needed. Tests that change the card, by blocking or changing the
 * PIN or adding a certificate, put it back before they finish, since the card is shared and other
 * tests expect the PIN 123456 and exactly two authentication certificates.
 */
using Common.Helpers;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tokens;
using Tokens.Implementations;
using Tokens.Models;

namespace Security.Tests.Tokens;

/// <summary>
/// The SoftHSM card that stubs/card/setup-card.sh makes, through TokenManager as the app sets it up
/// (the local configuration that MauiProgram registers).
/// </summary>
public class TokenManagerTests
{
    /// <summary>
    /// The authentication PIN and PUK the card is expected to hold.
    /// </summary>
    public const string Pin = "123456";
    public const string Puk = "12345678";

    private static SecureString Secure(string value) => SecureStringHelper.ToSecureString(value);

    /// <summary>The card, listed anew on the app's UI loop, where the app lists it too.</summary>
    public static IToken Card()
    {
        // TokenManager is one shared instance, so its initialization carries over from test to
        // test.
        var manager = TokenManager.Instance;
        return TestApp.Host.Invoke(() =>
        {
            if (!manager.IsInitialized())
            {
                manager.Initialize(TestApp.Get<ILocalConfigurationService>());
            }
            // refresh: true lists the tokens anew; Assert.Single fails unless exactly one card is
            // present.
            return Assert.Single(manager.GetAvailableTokens(refresh: true));
        });
    }

    /// <summary>
    /// Runs an action that must throw Pkcs11Exception and returns its PKCS#11 return value; the
    /// test fails if nothing is thrown.
    /// </summary>
    private static CKR Code(Action action) => Assert.Throws<Pkcs11Exception>(action).RV;

    /// <summary>The PC/SC monitor threads running now (their names, as the system lists them).</summary>
    private static int MonitorThreads() => Directory.GetDirectories("/proc/self/task").Count(task => File.ReadAllText(Path.Combine(task, "comm")).StartsWith("PC/SC monitor"));

    [Fact]
    public void InitializingAgainReplacesTheMonitorsAndAMissingLibraryListsNothing()
    {
        var settings = TestApp.Get<ILocalConfigurationService>();
        // A configuration whose only PKCS#11 library path does not exist.
        var missing = new AuthenticationClient.Services.LocalConfigurationService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["LocalConfiguration:ConfigurationName"] = "local",
            ["LocalConfiguration:Pkcs11LibraryPaths:0"] = "/nonexistent/libpkcs11.so"
        }).Build(), TestApp.Get<IPreferencesService>());
        var manager = TokenManager.Instance;
        TestApp.Host.Invoke(() =>
        {
            // Initializes with the real configuration first, so the thread count below is taken
            // with its monitors running.
            manager.Initialize(settings);
            var monitors = MonitorThreads();
            try
            {
                // Initializing again with a missing library lists no tokens at all: null rather
                // than an empty list.
                manager.Initialize(missing);
                Assert.Null(manager.GetAvailableTokens());
                // The number of PC/SC monitor threads ends where it was, so reinitializing does
                // not pile up monitor threads.
                Assert.Equal(monitors, MonitorThreads());
            }
            finally
            {
                // Restored in finally so later tests find the manager on the real library.
                manager.Initialize(settings);
            }
        });
        // Both certificates still show after the manager was reinitialized twice.
        Assert.Equal(2, Card().GetCertificates(PinType.Authentication).Count);
    }

    [Fact]
    public void CardIsListedWithItsCertificatesAndReader()
    {
        var card = Card();

        Assert.IsType<SoftToken>(card);
        var certificates = card.GetCertificates(PinType.Authentication);
        Assert.Equal(2, certificates.Count);
        // Both authentication certificates name Security Test CA as issuer, since the true
        // argument asks GetNameInfo for the issuer's name.
        Assert.All(certificates, c => Assert.Equal("Security Test CA", c.GetNameInfo(X509NameType.SimpleName, true)));
        // The reader holding the card is found by matching its TokenId to the card's serial
        // number.
        var reader = Assert.Single(TokenManager.Instance.GetAvailableReaders(), r => r.TokenId == card.GetSerialNumber());
        Assert.StartsWith(SoftToken.ReaderName, reader.ReaderId);
        Assert.True(reader.HasToken);
        Assert.Equal(ReaderType.Card, reader.Type);
    }

    [Fact]
    public void WrongPinsBlockAndThePukUnblocks()
    {
        var card = Card();
        card.Login(PinType.Authentication, Secure(Pin));
        card.Logout(PinType.Authentication);

        // A wrong PIN is refused with CKR_PIN_INCORRECT twice, after which the card reports the
        // next try as the final one.
        Assert.Equal(CKR.CKR_PIN_INCORRECT, Code(() => card.Login(PinType.Authentication, Secure("000000"))));
        Assert.Equal(CKR.CKR_PIN_INCORRECT, Code(() => card.Login(PinType.Authentication, Secure("000000"))));
        Assert.True(card.IsPinFinalTry(PinType.Authentication));
        // The third wrong try blocks the PIN, and from then on even the correct PIN gets
        // CKR_PIN_LOCKED.
        Assert.Equal(CKR.CKR_PIN_LOCKED, Code(() => card.Login(PinType.Authentication, Secure("000000"))));
        Assert.Equal(CKR.CKR_PIN_LOCKED, Code(() => card.Login(PinType.Authentication, Secure(Pin))));
        Assert.True(card.IsPinBlocked(PinType.Authentication));

        // The third argument is checked as the PUK: a wrong one is refused with CKR_PIN_INCORRECT.
        Assert.Equal(CKR.CKR_PIN_INCORRECT, Code(() => card.UnblockPIN(PinType.Authentication, Secure(Pin), Secure("87654321"))));
        // With the right PUK the PIN is unblocked, and Pin logs in again below, leaving the card
        // as other tests expect it.
        card.UnblockPIN(PinType.Authentication, Secure(Pin), Secure(Puk));

        Assert.False(card.IsPinBlocked(PinType.Authentication));
        card.Login(PinType.Authentication, Secure(Pin));
        card.Logout(PinType.Authentication);
    }

    [Fact]
    public void ChangedPinLogsIn()
    {
        var card = Card();
        // The change is undone in finally, so other tests still log in with Pin.
        card.ChangePIN(PinType.Authentication, Secure(Pin), Secure("654321"));
        try
        {
            // Once changed, the old PIN no longer logs in.
            Assert.Equal(CKR.CKR_PIN_INCORRECT, Code(() => card.Login(PinType.Authentication, Secure(Pin))));
            card.Login(PinType.Authentication, Secure("654321"));
            card.Logout(PinType.Authentication);
        }
        finally
        {
            card.ChangePIN(PinType.Authentication, Secure("654321"), Secure(Pin));
        }
    }

    [Fact]
    public void AuthenticationSignatureVerifiesWithCertificate()
    {
        var card = Card();
        var data = new byte[] { 1, 2, 3 };
        // CKM_SHA256_RSA_PKCS hashes with SHA-256 and pads with PKCS#1 v1.5, which VerifiesWith
        // checks.
        var mechanism = new Pkcs11InteropFactories().MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
        // Signing needs the authentication PIN logged in; Logout runs in finally even if a check
        // fails.
        card.Login(PinType.Authentication, Secure(Pin));
        try
        {
            foreach (var certificate in card.GetCertificates(PinType.Authentication))
            {
                var signature = card.Sign(PinType.Authentication, certificate, data, mechanism);
                Assert.True(TestSupport.VerifiesWith(certificate, data, signature));
            }
        }
        finally
        {
            card.Logout(PinType.Authentication);
        }
    }

    [Fact]
    public void CsrCertificateIsDownloadedAndDeleted()
    {
        var card = Card();
        card.Login(PinType.Authentication, Secure(Pin));
        try
        {
            // Makes a CSR for a 2048-bit authentication key under key id AuthenticationKey2;
            // Verify checks the CSR's own signature.
            var csr = card.GenerateCsr(PinType.Authentication, "CN=Renewed Holder", new KeySpec { KeyId = AvailableKeyIds.AuthenticationKey2, Specification = "2048", Type = KeySpecType.Auth });
            Assert.True(csr.Verify());

            // A throwaway issuer key signs the certificate; what ties it to the card is the public
            // key taken from the CSR.
            var issuerKey = DotNetUtilities.GetRsaKeyPair(RSA.Create(2048));
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(4711));
            generator.SetIssuerDN(new X509Name("CN=Renewal CA"));
            generator.SetSubjectDN(new X509Name("CN=Renewed Holder, O=Testbanken AB"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(csr.GetPublicKey());
            // The BouncyCastle certificate is reloaded from its DER bytes as an X509Certificate2,
            // the type the card methods take.
            var certificate = X509CertificateLoader.LoadCertificate(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private)).GetEncoded());

            card.DownloadCertificate(PinType.Authentication, certificate);
            Assert.Contains(card.GetCertificates(PinType.Authentication), c => c.Thumbprint == certificate.Thumbprint);
            // Deleting it returns the card to two authentication certificates, which other tests
            // expect.
            card.DeleteCertificate(PinType.Authentication, certificate);
            Assert.DoesNotContain(card.GetCertificates(PinType.Authentication), c => c.Thumbprint == certificate.Thumbprint);
        }
        finally
        {
            card.Logout(PinType.Authentication);
        }
    }
}
