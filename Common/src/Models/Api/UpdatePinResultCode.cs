/*
 * Outcomes of a PIN update; beyond the check codes it adds PinCodeUpdated.
 */
namespace Common.Models.Api;

public enum UpdatePinResultCode
{
    PinCodeOk,
    PinCodeNotOk,
    PinCodeUpdated,
    TooManyAttempts,
    BadParameters,
    ErrorOccurred
};
