/*
 * Outcomes of enrollment registration and activation, including unauthorized and bad parameters.
 */
namespace Common.Services;

public enum EnrollmentRegisterResult
{
    RegisterSuccessful,
    ActivationSuccessful,
    ActivationFailed,
    BadParameters,
    Unauthorized,
    ErrorOccurred,
};
