/*
 * Result of a version check: succeeded, an error occurred, or unknown.
 */
namespace Common.Models.Api;

public enum CheckVersionResultCode
{
    CheckVersionSucceeded,
    ErrorOccurred,
    Unknown,
};
