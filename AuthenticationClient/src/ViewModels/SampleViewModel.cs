/*
 * Backs a sample page whose commands each call one client service with fixed inputs:
 * configuration, version and message fetches, a certificate revocation check, certificate
 * activation, authentication request handling, and navigation to card registration, settings and
 * PIN unblock pages. The constructor stores the injected services and hands the menu service to
 * the base view model. The CommunityToolkit source generators turn each [RelayCommand] method into
 * an async command and the [ObservableProperty] field into a bindable property. Commands share
 * nothing but these services and the embedded certificate strings, so they can run in any order.
 * Most commands catch every exception themselves, so a failure just ends the command.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using Common.Services;
using AuthenticationClient.Helpers;
using Common.Models;
using Common;
using Common.Helpers;
using Serilog;
using Tokens;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;
using Tokens.Services;

namespace AuthenticationClient.ViewModels
{
    public partial class SampleViewModel : BaseViewModel
    {
        /// <summary>
        /// The generator emits a public SampleProperty that raises change notifications; bindings
        /// start with this initial text.
        /// </summary>
        [ObservableProperty]
        private string sampleProperty = "Initial value";

        /// <summary>
        /// Service references are assigned once in the constructor and not reassigned in this
        /// class; every command reads them directly.
        /// </summary>
        private ISampleSharedService sampleSharedService;
        private ISamplePlatformService samplePlatformService;
        private IConfigurationService configurationService;
        private IPreferencesService preferencesService;
        private ICertificateService certificateService;
        private IEnrollmentService enrollmentService;
        private IAuthenticationService authenticationService;
        private ICardManagementService cardManagementService;

        /// <summary>
        /// The menu service is not kept here but forwarded to BaseViewModel, so only the other
        /// eight services become fields.
        /// </summary>
        public SampleViewModel(ISampleSharedService sampleSharedService, ISamplePlatformService samplePlatformService, IConfigurationService configurationService, IPreferencesService preferencesService, ICertificateService certificateService, IEnrollmentService enrollmentService, IAuthenticationService authenticationService, ICardManagementService cardManagementService, IMenuService menuService) : base(menuService)
        {
            this.sampleSharedService = sampleSharedService;
            this.samplePlatformService = samplePlatformService;
            this.configurationService = configurationService;
            this.preferencesService = preferencesService;
            this.certificateService = certificateService;
            this.enrollmentService = enrollmentService;
            this.authenticationService = authenticationService;
            this.cardManagementService = cardManagementService;
        }

        private const string SampleConstant = "A constant";

        /// <summary>
        /// The generated DoSamplingCommand exists and can be bound, but running it does nothing
        /// because the body is empty.
        /// </summary>
        [RelayCommand]
        private async Task DoSamplingAsync()
        {
        }

        /// <summary>
        /// The service call is awaited only for its effect; no result is kept in this view model,
        /// and exceptions are caught so the command completes quietly.
        /// </summary>
        [RelayCommand]
        private async Task GetConfigurationAsync()
        {
            try
            {
                await configurationService.GetConfigurationAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same pattern as GetConfigurationAsync: await the service, ignore any result, and catch
        /// all exceptions.
        /// </summary>
        [RelayCommand]
        private async Task CheckVersionAsync()
        {
            try
            {
                await configurationService.CheckVersionInfoAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same pattern again, with the messages fetch.
        /// </summary>
        [RelayCommand]
        private async Task GetMessagesAsync()
        {
            try
            {
                await configurationService.GetMessagesAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Single-line Base64 certificate text with no line breaks. It is decoded through
        /// CertificateHelper both in CheckCertificateAsync and in RegisterCardAsync.
        /// </summary>
        private const string CertificateToCheck = "MIIDpjCCAo4CCQCfkFQn74Pm6jANBgkqhkiG9w0BAQUFADCBlDELMAkGA1UEBhMCU0UxEjAQBgNVBAcMCVN0b2NraG9sbTEMMAoGA1UECgwDQ0dJMQwwCgYDVQQLDANOTFMxLjAsBgNVBAMMJW5scy1hcGltb2NrLWZuYS0wMDEuYXp1cmV3ZWJzaXRlcy5uZXQxJTAjBgkqhkiG9w0BCQEWFmNoYXJsaWUub2xzc29uQGNnaS5jb20wHhcNMjAwNTI1MDczNTEwWhcNMjUxMTE1MDczNTEwWjCBlDELMAkGA1UEBhMCU0UxEjAQBgNVBAcMCVN0b2NraG9sbTEMMAoGA1UECgwDQ0dJMQwwCgYDVQQLDANOTFMxLjAsBgNVBAMMJW5scy1hcGltb2NrLWZuYS0wMDEuYXp1cmV3ZWJzaXRlcy5uZXQxJTAjBgkqhkiG9w0BCQEWFmNoYXJsaWUub2xzc29uQGNnaS5jb20wggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCjsntzHg6so5zOrjyPHX7/WRVuIIMADdceNLy7GHNpvhu68r0lM1DcKhLnl5qMbMDx4LFDq8+2xrGTdzanDVAdq+bRmEKuo+9uI1OQFo9/rF354uEDpS2jJ1yq6otk45W/PLVBQHwxkWaqX7VoSLa/xpFUFDDNfFqv9VYhKjWEViCFL5MbhprLZLQgp44sy4QpkBza+Q4d+FJ+nhyr13Edqj++o5MMbfZhowkQFkWr4kN1Wnt8aF/IdGcxnalOWM0Wab+2ISv30riAklUT6cTUr5dCOEgnkTleifG0hitjDgPepoQ4mf2Y/LLyayFiiXGNeabrTEkZHxDLoJPs6zEDAgMBAAEwDQYJKoZIhvcNAQEFBQADggEBACi4QrpHcdIwLbL5lqUOn9vtnx3OY2wP8RGWqoaSnhHj79HZvegou217gGpzcVPH03TtFgel1c+RUjJit3dd4wQ0FO5NG4rn74/RPUOzekItL/9R0uCvPX3h9qGEnp+t9vV2/lcIUyu56EOnNtFUzoeIdc6HEVwwno96Px7Ht78L/EQ+1G9uHZB3u1rlDIrWdCnTlyioSFVr8CHYNhI/T3qzPCCHoK4bA2A11NWhjYe0lUlxTWIhgukcmoOqDFwTgWC+J8WJbgZG+dilfU7c7huS0isCjb2AsLcjc0gOVhEpwSEXGMysY5Ytjk6Xli8WyC8whMNQ7/usecOObX7N5FU=";


        [RelayCommand]
        private async Task CheckCertificateAsync()
        {

            // Declared outside the try so it stays in scope for the whole method; it is only read
            // inside the try.
            X509Certificate2 certificate = null;
            try
            {
                certificate = CertificateHelper.GetCertificateFromString(CertificateToCheck);
                // The service takes a list, so the single certificate is wrapped in a one-element
                // list.
                await certificateService.CheckRevocationStatusAsync(new List<X509Certificate2>()
                {
                    certificate
                });
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// This text contains embedded "\n" breaks. ActivateCertificateAsync decodes it with
        /// Convert.FromBase64String, which skips whitespace characters.
        /// </summary>
        private const string CertificateToActivate = "MIIDZjCCAk4CCQDbhhoTaRguuTANBgkqhkiG9w0BAQsFADB1MQswCQYDVQSKCpAZ\nTUBQADAGP2FIITzKD0NnU4onr6muCJ8eOXDILIBBVAIRivQwCJEDNDuDY4VQCqxR\nXBPxdLEWACIVW3CWFilAGOMsUWPjl8OoGMJssuYoFQaWAVkAJTs7UVQOKVCPmMZn\nuLZ6FNH9FiQxUA8BJSLwWHjlSNY2ZYU3UVfVUSFiMZyrXBE4OYO3UOeziJZSHQeZ\nA2UOKfTHU5SlGgOPPeZNOKlKMRG6b8DeqC3noHDDSKpQN8KRCuwYLW0ftgEdXCNY\nPlELOItVCOChp8HeJlPHUvQQLTKTAS6zCzYLUEO6ELEeGPUzVeJFVtlyrwrD0s3Q\nJFBFYDYpl3IIbEXuuD2lMGJETADtJETNMiPEfkqYILIULAYAehWQOWBARObCvbUJ\nCZXhVdnmkSwJcWzVG98Q8N6gfETsPxH5kpeLGxvgAMd09rS4KblPj7509+m+79Fz\nYy4ncfRQTwmYvqmaavsYGTlnsUQrBFNmwp5q8hxQMG3OfEESGW8ZdFQFovT8x4mX\npiAOW7MKdS0Mq5rShhAfUUQhuaqYms5c2PhTBOf1FKKlapl3PVnk/qNibQ7p1hkG\ny47o4rrtmnrozYz/ARNUZ7prCt3GekvRLvYFTHhT5vbBQ0wJHGvxDCNIkV7lPSVU\nQMTht7MRqI1jAPo4fF2r59xUn8bZDGJrhuBurg+7rYiQwS9a2aPhYicgBrBOADdC\nZmJMkXYOIIdtTAGEbVKFOi1VUoEKGAUVCdlulceQ6w7YGXjOOXUHDNGGrirZgFJN\niFQubcUNaFmQhWmQ0MfiqP5O+U6ZPHWrPQ+qGXirGJAu0KHBXbgLnqFzzuznQqNS\nosHZgY3ebcwW99h/sPsABloCFBvgMdA//lSKj4U2mLSd45GVG0RT5O0YYwS0ESNv\nPvV9//q/VGo/SljXHEpcNhC/VL5SHZl1xZhtKG3uMB07j6yMD8UUP8WNdlk+tXfx\nuYwhPjqOP7o58aVvoG61X/6tgFZpVrd2Rv8IgL6+21HXV73ZanmH26CTNit5pgvO\nzrJ88Ec0CxXQuDf8m4iclciS3eib/Ma4OiQvOiIR1z76q9uA9lkZjJ7O2ZcGYP05\nvrvaNMJ2XrnT6I==";
        /// <summary>
        /// Same line-broken format, but CompleteAuthRequestAsync decodes it through
        /// CertificateHelper rather than Convert.
        /// </summary>
        private const string CertificateToAuthenticate = "MIIDZjCCAk4CCQDbhhoTaRguuTANBgkqhkiG9w0BAQsFADB1MQswCQYDVQSKCpAZ\nTUBQADAGP2FIITzKD0NnU4onr6muCJ8eOXDILIBBVAIRivQwCJEDNDuDY4VQCqxR\nXBPxdLEWACIVW3CWFilAGOMsUWPjl8OoGMJssuYoFQaWAVkAJTs7UVQOKVCPmMZn\nuLZ6FNH9FiQxUA8BJSLwWHjlSNY2ZYU3UVfVUSFiMZyrXBE4OYO3UOeziJZSHQeZ\nA2UOKfTHU5SlGgOPPeZNOKlKMRG6b8DeqC3noHDDSKpQN8KRCuwYLW0ftgEdXCNY\nPlELOItVCOChp8HeJlPHUvQQLTKTAS6zCzYLUEO6ELEeGPUzVeJFVtlyrwrD0s3Q\nJFBFYDYpl3IIbEXuuD2lMGJETADtJETNMiPEfkqYILIULAYAehWQOWBARObCvbUJ\nCZXhVdnmkSwJcWzVG98Q8N6gfETsPxH5kpeLGxvgAMd09rS4KblPj7509+m+79Fz\nYy4ncfRQTwmYvqmaavsYGTlnsUQrBFNmwp5q8hxQMG3OfEESGW8ZdFQFovT8x4mX\npiAOW7MKdS0Mq5rShhAfUUQhuaqYms5c2PhTBOf1FKKlapl3PVnk/qNibQ7p1hkG\ny47o4rrtmnrozYz/ARNUZ7prCt3GekvRLvYFTHhT5vbBQ0wJHGvxDCNIkV7lPSVU\nQMTht7MRqI1jAPo4fF2r59xUn8bZDGJrhuBurg+7rYiQwS9a2aPhYicgBrBOADdC\nZmJMkXYOIIdtTAGEbVKFOi1VUoEKGAUVCdlulceQ6w7YGXjOOXUHDNGGrirZgFJN\niFQubcUNaFmQhWmQ0MfiqP5O+U6ZPHWrPQ+qGXirGJAu0KHBXbgLnqFzzuznQqNS\nosHZgY3ebcwW99h/sPsABloCFBvgMdA//lSKj4U2mLSd45GVG0RT5O0YYwS0ESNv\nPvV9//q/VGo/SljXHEpcNhC/VL5SHZl1xZhtKG3uMB07j6yMD8UUP8WNdlk+tXfx\nuYwhPjqOP7o58aVvoG61X/6tgFZpVrd2Rv8IgL6+21HXV73ZanmH26CTNit5pgvO\nzrJ88Ec0CxXQuDf8m4iclciS3eib/Ma4OiQvOiIR1z76q9uA9lkZjJ7O2ZcGYP05\nvrvaNMJ2XrnT6I==";

        [RelayCommand]
        private async Task ActivateCertificateAsync()
        {
            X509Certificate2 certificate = null;
            try
            {
                // Decoding and parsing share one try, so a bad string leaves certificate null
                // instead of ending the method.
                certificate = new X509Certificate2(Convert.FromBase64String(CertificateToActivate));
            }
            catch (Exception)
            {
            }

            // A null certificate means decoding failed, and activation is skipped entirely.
            if (certificate != null)
            {

                try
                {
                    // A MockSignatureHelper instance is what the enrollment service receives as
                    // its signing helper.
                    MockSignatureHelper mockLocalSignatureHelper = new MockSignatureHelper();


                    // The token comes from a source linked to cts, so it would be cancelled only
                    // through cts; this command just passes it on.
                    CancellationTokenSource cts = new CancellationTokenSource();
                    CancellationToken ct = CancellationTokenSource.CreateLinkedTokenSource(cts.Token).Token;

                    await enrollmentService.ActivateCertificateAsync(certificate, mockLocalSignatureHelper, ct);


                }
                catch (Exception)
                {
                }

            }
        }


        [RelayCommand]
        private async Task CheckPendingRequestsAsync()
        {
            try
            {

                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken ct = CancellationTokenSource.CreateLinkedTokenSource(cts.Token).Token;

                // Both identifiers are fixed string literals passed unchanged, so every run
                // queries the same values.
                await authenticationService.CheckPendingRequestsAsync("0cce115b-b694-44de-b153-dbed0ebe639e", "123", ct);

            }
            catch (Exception)
            {
            }

        }


        [RelayCommand]
        private async Task CompleteAuthRequestAsync()
        {
            try
            {
                MockSignatureHelper localMockSignatureHelper = new MockSignatureHelper();

                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken ct = CancellationTokenSource.CreateLinkedTokenSource(cts.Token).Token;
                // Parsing happens inside the try, so a certificate string that fails to decode
                // ends the command through the catch below.
                X509Certificate2 certificate = CertificateHelper.GetCertificateFromString(CertificateToAuthenticate);

                await authenticationService.CompleteAuthRequestAsync(certificate, localMockSignatureHelper, ct);

            }
            catch (Exception)
            {
            }
        }


        [RelayCommand]
        private async Task CancelRequestAsync()
        {
            try
            {
                // The call takes no arguments, so which request is cancelled is left entirely to
                // the service.
                await authenticationService.CancelAuthRequestAsync();
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task RegisterCardAsync()
        {

            // The card service is initialized on first use; later runs skip this because
            // IsInitialized is already true.
            if (!cardManagementService.IsInitialized)
            {
                cardManagementService.Initialize();
            }


            // This call and the certificate parsing below sit outside any try, so exceptions from
            // them reach the command rather than being caught here.
            List<Tokens.Implementations.IToken> availableTokens = cardManagementService.GetAvailableTokens(false);

            // With no tokens available, the method returns without navigating or telling the user.
            if (availableTokens.Count > 0)
            {
                List<CertificateRegistrationInfo> certs = new List<CertificateRegistrationInfo>();

                // The registration list holds exactly one entry, whose unregistered list holds the
                // one certificate parsed from CertificateToCheck.
                CertificateRegistrationInfo cerInfo = new CertificateRegistrationInfo();
                var cert = CertificateHelper.GetCertificateFromString(CertificateToCheck);
                cerInfo.UnregisteredCertificates = new List<X509Certificate2>();
                cerInfo.UnregisteredCertificates.Add(cert);
                certs.Add(cerInfo);

                // Only the first available token is used. Its serial number is read now and stored
                // beside it in the TokenInfo passed as "activeTokenInfo".
                var parameters = new NavigationParameters("activeTokenInfo", new Tokens.Models.TokenInfo { Token = availableTokens[0], TokenSerialNumber = availableTokens[0].GetSerialNumber() });
                // The certificate list goes under the key "unregCert", next to the token info, in
                // the same parameter set.
                parameters.AddParameter("unregCert", certs);
                try
                {
                    // Shell resolves the page from the route string produced by nameof, so
                    // renaming the page class changes the route it must be registered under.
                    await Shell.Current.GoToAsync(nameof(RegisterCardPage), parameters.GetParameters());
                }
                catch (Exception)
                {
                }
            }
        }

        [RelayCommand]
        private async Task OpenSettingsPageAsync()
        {
            try
            {
                // Navigation only; any routing failure is caught and the command ends.
                await Shell.Current.GoToAsync(nameof(SettingsPage));

            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private async Task OpenPukPageAsync()
        {
            try
            {
                // The PIN unblock page is reached through the same route-by-class-name pattern as
                // the settings page.
                await Shell.Current.GoToAsync(nameof(UnblockPin1Page));

            }
            catch (Exception)
            {
            }
        }


    }
}
