/*
 * Outcomes of a PIN check: correct, incorrect, too many attempts, bad parameters or error.
 */
namespace Common.Models.Api;

public enum CheckPinResultCode
{
    PinCodeOk,
    PinCodeNotOk,
    TooManyAttempts,
    BadParameters,
    ErrorOccurred
};
