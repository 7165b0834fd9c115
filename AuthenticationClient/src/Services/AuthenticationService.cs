/*
 * Wraps the authentication service REST API over one shared RestClient. One of the Initialize
 * overloads must be called first to set that client, its user agent and any default headers. Each
 * method builds a RestRequest, logs it and the response through DebugUtils, executes
 * synchronously, then maps the HTTP result to a deserialized model, null, or an exception. Connect
 * returns credential creation options and Activate posts a created credential. Start returns
 * credential request options, Complete posts the resulting assertion, and Cancel aborts by
 * challenge. Status, GetConfiguration, GetClientMessages and ValidateClientVersion are separate
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using AuthenticationClient.Utils;
using Common.Models;
using Common.Models.Exceptions;
using Common.Models.Fido2;
using Common.Services;
using Common.Utils;
using Newtonsoft.Json;
using NLog;
using RestSharp;

namespace AuthenticationClient.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // client used for REST operations
        private IRestClient client;

        /// <summary>
        /// Initialize using configuration.
        /// </summary>
        public void Initialize(ILocalConfiguration settings, Dictionary<string, string> requestHeaders = null)
        {
            // The configured base URL is the root for the relative paths used by every request
            // below.
            client = new RestClient(settings.AuthenticationBaseUrl)
            {
                UserAgent = Constants.UserAgentWindows
            };

            if (requestHeaders != null)
            {
                // Default headers are sent with every request made through this client, so
                // per-request code never adds them.
                client.AddDefaultHeaders(requestHeaders);
            }
        }

        /// <summary>
        /// Initialize using client.
        /// </summary>
        public void Initialize(IRestClient client, Dictionary<string, string> requestHeaders = null)
        {
            this.client = client;
            // The supplied client object is changed here: its user agent is overwritten and any
            // headers are added to it.
            this.client.UserAgent = Constants.UserAgentWindows;

            if (requestHeaders != null)
            {
                this.client.AddDefaultHeaders(requestHeaders);
            }
        }

        /// <summary>
        /// Sends an Enrollment-Connect request to authentication service.
        /// </summary>
        /// <returns>PublicKeyCredentialCreationOptions</returns>
        public PublicKeyCredentialCreationOptions Connect(EnrollmentConnection connection)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/ra/v1/connect", Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // add authentication parameter
            restRequest.AddParameter("application/json", connection.ToJson(), ParameterType.RequestBody);

            // The request is logged before it is executed, so it appears in the log even if
            // execution fails.
            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            // Any 2xx status passes this check. A body with no content makes JsonConvert return
            // null, so Connect can return null without throwing.
            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            // return public key credential options
            var publicKeyCredentialCreationOptions = JsonConvert.DeserializeObject<PublicKeyCredentialCreationOptions>(response.Content);
            return publicKeyCredentialCreationOptions;
        }

        /// <summary>
        /// Sends an Enrollment-Activate request to authentication service.
        /// </summary>
        /// <returns>RestServiceResponse</returns>
        public RestServiceResponse Activate(PublicKeyCredentialCreate publicKeyCredential)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/ra/v1/activate", Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // add authentication parameter
            restRequest.AddParameter("application/json", publicKeyCredential.ToJson(), ParameterType.RequestBody);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            RestServiceResponse serviceResponse;

            // Only 200 is accepted after the success check; another 2xx such as 204 is logged and
            // thrown as a RestServiceException.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                serviceResponse = JsonConvert.DeserializeObject<RestServiceResponse>(response.Content);
            }
            else
            {
                Log.Error("Unexpected response while sending request to authentication service: {0}", response.ErrorMessage);
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            return serviceResponse;
        }

        /// <summary>
        /// Sends an Start authentication request to authentication service.
        /// </summary>
        /// <returns>PublicKeyCredentialRequestOptions</returns>
        public PublicKeyCredentialRequestOptions Start(StartRequest request)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/auth/v1/start", Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // add authentication parameter
            restRequest.AddParameter("application/json", request.ToJson(), ParameterType.RequestBody);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            PublicKeyCredentialRequestOptions publicKeyCredentialRequestOptions = null;
            // Start skips the IsSuccessful check and branches on the numeric status instead,
            // because several error codes carry data the caller needs.
            switch ((int)response.StatusCode)
            {
                case 200:
                    // continue with handling response
                    publicKeyCredentialRequestOptions = JsonConvert.DeserializeObject<PublicKeyCredentialRequestOptions>(response.Content);
                    break;
                // No body is parsed, so Start returns null; callers must treat null as "no
                // authenticators available" rather than as a failure.
                case 204:
                    // no authenticators to use.
                    break;
                case 400:
                    // bad input
                    var badInputError = JsonConvert.DeserializeObject<RestServiceError>(response.Content);
                    Log.Error("Bad input: {0}", badInputError.Message);
                    throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
                case 401:
                    // unauthorized
                    // credential id for authenticator that needs to be rejoined
                    var unauthException = JsonConvert.DeserializeObject<RestServiceAuthorizationError>(response.Content);
                    // The credential id from the 401 body travels in the AuthorizationException so
                    // the caller knows which authenticator must rejoin.
                    throw new AuthorizationException(unauthException.Message, unauthException.CredentialId);
                case 403:
                    // registration required, return credential ids
                    var registrationError = JsonConvert.DeserializeObject<RestServiceRegistrationError>(response.Content);
                    // All credential ids from the 403 body are passed on in NotRegisteredException
                    // for the registration flow.
                    throw new NotRegisteredException(registrationError.Message, registrationError.CredentialIds);
                case 409:
                    // client is not authorized to issue authentication against issuer
                    var unauthorizedIssuerError = JsonConvert.DeserializeObject<RestServiceError>(response.Content);
                    throw new UnauthorizedIssuerException(unauthorizedIssuerError.Message);
                // Every other code, including a response that has no HTTP status, is logged and
                // thrown as a RestServiceException.
                default:
                    Log.Error("Unexpected response while sending request to authentication service: {0}", response.ErrorMessage);
                    throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }
            return publicKeyCredentialRequestOptions;
        }

        /// <summary>
        /// Sends an Complete authentication request to authentication service.
        /// </summary>
        /// <returns>RestServiceResponse</returns>
        public RestServiceResponse Complete(PublicKeyCredentialGet request)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/auth/v1/complete", Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // add authentication parameter
            restRequest.AddParameter("application/json", request.ToJson(), ParameterType.RequestBody);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            RestServiceResponse atResponse;
            // Unlike Activate, Complete does not throw on a 2xx other than 200. It parses the body
            // as RestServiceError and returns it as the result, so callers must inspect the
            // returned object.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                atResponse = JsonConvert.DeserializeObject<RestServiceResponse>(response.Content);
            }
            else
            {
                Log.Error("Unexpected response while sending request to authentication service: {0}", response.ErrorMessage);
                atResponse = JsonConvert.DeserializeObject<RestServiceError>(response.Content);
            }

            return atResponse;
        }

        /// <summary>
        /// Sends an cancel authentication request to authentication service.
        /// </summary>
        /// <returns>RestServiceResponse</returns>
        public RestServiceResponse Cancel(byte[] challenge)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/auth/v1/cancel", Method.GET)
            {
                RequestFormat = DataFormat.None
            };

            // The challenge bytes go in the query string Base64url-encoded, which avoids the '+'
            // and '/' characters that standard Base64 would need escaped in a URL.
            restRequest.AddQueryParameter("challenge", Base64Utils.Base64UrlEncode(challenge));

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            // Any 2xx body is deserialized without checking for 200 specifically.
            var atResponse = JsonConvert.DeserializeObject<RestServiceResponse>(response.Content);
            return atResponse;
        }

        /// <summary>
        /// Sends an Enrollment-Status request to authentication service.
        /// </summary>
        /// <returns>Collection of certificate statuses</returns>
        public Dictionary<string, CertificateStatus> Status(StatusRequest request)
        {
            // create new rest request
            var restRequest = new RestRequest("/api/certificate-status/v2/status", Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // add authentication parameter
            restRequest.AddParameter("application/json", request.ToJson(), ParameterType.RequestBody);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            var statusCode = response.StatusCode;
            Dictionary<string, CertificateStatus> statuses = null;
            // Only 200 is accepted; every other status, including other 2xx codes, reaches the
            // default branch and throws. That is why no separate IsSuccessful check is needed.
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                    // The Ignore setting means JSON null values leave model properties at their
                    // defaults instead of assigning null.
                    var json = JsonConvert.DeserializeObject<Dictionary<string, CertificateStatusData>>(response.Content, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    // A body that deserializes to null, such as the literal null, leaves statuses
                    // null even though the status was 200.
                    if (json != null)
                    {
                        statuses = new Dictionary<string, CertificateStatus>();
                        foreach (var pair in json)
                        {
                            RevocationStatus revocationStatus = null;

                            // A revocation type outside these three cases leaves revocationStatus
                            // null, but the entry is still added with its level of assurance.
                            switch (pair.Value.RevocationStatusData.Type)
                            {
                                case RevocationStatusType.Crl:
                                    revocationStatus = new CrlRevocationStatus(pair.Value.RevocationStatusData.Status, pair.Value.RevocationStatusData.Reason);
                                    break;
                                case RevocationStatusType.Ocsp:
                                    // The OCSP response arrives Base64-encoded in the JSON and is
                                    // decoded to raw bytes for OcspRevocationStatus.
                                    var ocspResponse = Base64Utils.Base64Decode(pair.Value.RevocationStatusData.OcspResponse);
                                    revocationStatus = new OcspRevocationStatus(pair.Value.RevocationStatusData.Status, pair.Value.RevocationStatusData.Reason, ocspResponse);
                                    break;
                                case RevocationStatusType.U2F:
                                    revocationStatus = new U2FRevocationStatus(pair.Value.RevocationStatusData.Status, pair.Value.RevocationStatusData.Reason, pair.Value.RevocationStatusData.CredentialId);
                                    break;
                            }

                            // Keys are lowercased, so lookups must use lowercase keys. Two keys
                            // that differ only in case make Add throw ArgumentException.
                            statuses.Add(pair.Key.ToLower(), new CertificateStatus
                            {
                                RevocationStatus = revocationStatus,
                                LevelOfAssurance = pair.Value.LevelOfAssurance
                            });
                        }
                    }
                    break;
                default:
                    Log.Error("Unexpected response while sending request to authentication service: {0}", response.ErrorMessage);
                    throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            return statuses;
        }

        /// <summary>
        /// Sends an request to retrieve client configuration data.
        /// </summary>
        /// <returns>ClientConfigurationHolder containing client configuration.</returns>
        public ClientConfigurationHolder GetConfiguration(byte[] currentHash)
        {
            ClientConfigurationHolder configurationHolder = null;

            // create new rest request
            var restRequest = new RestRequest("/api/client-configuration/v2/config", Method.GET);

            // The hash parameter is always sent, as an empty string when there is no current hash.
            var base64Hash = currentHash != null ? Base64Utils.Base64Encode(currentHash) : "";
            // With the default parameter type, RestSharp sends this GET parameter in the query
            // string.
            restRequest.AddParameter("hash", base64Hash);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            // A 2xx status other than 200, or null content, is only logged, and the method returns
            // null.
            if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
            {
                configurationHolder = JsonConvert.DeserializeObject<ClientConfigurationHolder>(response.Content);
            }
            else
            {
                Log.Error("Unexpected response while sending request to enrollment service: {0}", response.Content);
            }

            return configurationHolder;
        }

        /// <summary>
        /// Sends an request to retrieve client messages.
        /// </summary>
        /// <returns>List of optional client messages</returns>
        public List<ClientMessage> GetClientMessages()
        {
            // Starting with an empty list means a 2xx status other than 200 returns an empty list
            // rather than null.
            var messages = new List<ClientMessage>();

            // create new rest request
            var restRequest = new RestRequest("/api/client-messages/v1/messages", Method.GET);
            restRequest.AddParameter("platform", AvailablePlatforms.WINDOWS);

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                messages = JsonConvert.DeserializeObject<List<ClientMessage>>(response.Content);
            }
            else
            {
                Log.Error("Unexpected response while sending request to enrollment service: {0}", response.Content);
            }

            return messages;
        }

        /// <summary>
        /// Sends an request to validate the client version.
        /// </summary>
        public RestServiceResponse ValidateClientVersion()
        {
            RestServiceResponse validateClientVersionResponse = null;

            // create new rest request
            var restRequest = new RestRequest("/api/version-check/v1/valid", Method.GET);
            restRequest.AddParameter("osType", AvailablePlatforms.WINDOWS);
            // ToString(2) keeps only major and minor, so OS version 10.0.19045.0 is sent as
            // "10.0".
            restRequest.AddParameter("osVersion", Environment.OSVersion.Version.ToString(2));
            restRequest.AddParameter("appVersion", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2));

            DebugUtils.WriteToLog(Log, client, restRequest);

            // execute request
            var response = client.Execute(restRequest);

            DebugUtils.WriteToLog(Log, client, response);

            if (!response.IsSuccessful)
            {
                throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The body is not parsed as JSON; the raw content becomes the Message text.
                validateClientVersionResponse = new RestServiceResponse
                {
                    Message = response.Content
                };
            }
            else
            {
                Log.Error("Unexpected response while sending request to enrollment service: {0}", response.Content);
            }

            return validateClientVersionResponse;
        }

        public IRestClient GetClient()
        {
            // Returns the shared client, which is null until one of the Initialize overloads has
            // run.
            return client;
        }
    }
}
