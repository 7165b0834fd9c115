/*
 * Outcomes of starting enrollment, distinguishing a wrong activation code, a wrong person id and
 * maximum attempts.
 */
namespace Common.Services;

public enum EnrollmentSessionResult
{
    SessionExists,
    BadParameters,
    Unauthorized,
    MaximumAttempts,
    ErrorOccurred,
    WrongActivationCode,
    WrongPersonId
}
