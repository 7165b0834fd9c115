/*
 * Lists the message states the client can show, grouped by name prefix: network and server
 * failures, app checks, card management, credential expiry, authentication, registration and PIN
 * confirmations. None is the first member, so it is the default value of 0.
 */
namespace AuthenticationClient.Helpers;

public enum GenericMessageState
{
    None,
    UnknownError,
    GenericNoNetworkConnection,
    GenericServerTimeout,
    GenericServerConnectError,
    AppInvalidOsVersion,
    AppInvalidAppVersion,
    AppHardwareNotSupported,
    AppCantGetConfiguration,
    AppCantValidateConfiguration,
    CardManagementCommunicationError,
    CardManagementMissingSoftware,
    CardManagementMissingValidCertificates,
    CardManagementCardReadError,
    CredentialExpiresSoon,
    CredentialExpired,
    AuthInvalidLoa,
    AuthFailed,
    AuthFailedChangeEnvironment,
    AuthOrSignFailed,
    RegCardStart,
    RegFailed,
    RegFailedException,
    RegNotAllowed,
    ConfirmPin1Change,
    ConfirmPin2Change,
    ConfirmPin1Unlocked,
}
