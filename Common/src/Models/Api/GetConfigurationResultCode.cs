/*
 * Outcomes of fetching and validating configuration, including unchanged configuration and bad
 * parameters.
 */
namespace Common.Models.Api;

public enum GetConfigurationResultCode
{
    GetOk,
    GetNotOk,
    ValidateOk,
    ValidateNotOk,
    ConfigurationUnchanged,
    BadParameters,
    ErrorOccurred
}
