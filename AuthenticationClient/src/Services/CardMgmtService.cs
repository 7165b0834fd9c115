/*
 * Calls the card management REST service over a shared RestClient that one of the Initialize
 * overloads must set first. Unblock fetches a PUK through a signed request and an encrypted
 * response, using a throwaway key pair. JwkSet downloads the service's JSON web key set. Both
 * methods catch every exception, log it and return null, so any failure shows up to callers only
 * as null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using AuthenticationClient.Utils;
using CardMgmt.Models;
using CardMgmt.Services;
using CardMgmt.Utils;
using Common.Models;
using Common.Models.Exceptions;
using Common.Utils;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NLog;
using RestSharp;

namespace AuthenticationClient.Services
{
    public class CardMgmtService : ICardMgmtService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // client used for REST operations
        private IRestClient client;

        /// <summary>
        /// Initialize using configuration.
        /// </summary>
        public void Initialize(ILocalConfiguration settings, Dictionary<string, string> requestHeaders = null)
        {
            client = new RestClient(settings.CardMgmtBaseUrl)
            {
                UserAgent = Constants.UserAgentWindows
            };

            if (requestHeaders != null)
            {
                client.AddDefaultHeaders(requestHeaders);
            }
        }

        /// <summary>
        /// Initialize using client.
        /// </summary>
        public void Initialize(IRestClient client, Dictionary<string, string> requestHeaders = null)
        {
            this.client = client;
            this.client.UserAgent = Constants.UserAgentWindows;

            if (requestHeaders != null)
            {
                this.client.AddDefaultHeaders(requestHeaders);
            }
        }

        /// <summary>
        /// Sends a unblock request to get the PUK for the current card.
        /// </summary>
        public PukInfo Unblock(FetchPukInfo pukRequest, string unblockToken)
        {
            PukInfo pukInfo = null;

            try
            {
                // One correlation id is used both as the transport certificate's CN and in the
                // request path, which ties the two together.
                var corrId = Guid.NewGuid().ToString();

                // generate ephimeral keypair and transportation certificate
                Log.Debug("Generating transportation keypair and certificate for PUK request ({0})", corrId);
                // A fresh RSA key pair is made for each request. Its private key signs the request
                // and later decrypts the response, so it must stay available until the response is
                // processed.
                var keyPair = CertUtils.GenerateRsaKeyPair(2048);
                var transportationCert = CertUtils.GenerateSelfSignedCertificate(new Org.BouncyCastle.Asn1.X509.X509Name($"CN={corrId}"), keyPair, "SHA256WithRSA", 5);

                Log.Debug("Creating signed CMS data containing FetchPukInfo request");
                // FetchPukInfo is built from the request, serialized to compact JSON without null
                // values, UTF-8 encoded, and signed as CMS data with the transport certificate and
                // private key.
                var signedCmsData = CmsUtils.SignCmsData(Encoding.UTF8.GetBytes(MessageUtils.CreateFetchPukInfo(pukRequest).ToJson(NullValueHandling.Ignore, Formatting.None)), transportationCert, keyPair.Private);

                var restRequest = new RestRequest($"/api/selfservice/unblock/{corrId}", Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };
                // The body is the raw signed CMS bytes with a PKCS#7 signed-data content type.
                restRequest.AddParameter("application/pkcs7-mime;smime-type=signed-data", signedCmsData, ParameterType.RequestBody);

                // Authorization header with unblock token
                restRequest.AddHeader("Authorization", $"Bearer {unblockToken}");

                DebugUtils.WriteToLog(Log, client, restRequest);

                // execute request
                var response = client.Execute(restRequest);

                DebugUtils.WriteToLog(Log, client, response);

                if (!response.IsSuccessful)
                {
                    throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
                }

                // process response
                var cmsBytes = response.RawBytes;
                // The response body is CMS data encrypted for the transport key. It is decrypted
                // with the private key, its content extracted, and the UTF-8 JSON Message read for
                // its PukInfo body.
                var processedCms = CmsUtils.DecryptCmsData(cmsBytes, keyPair.Private);
                var data = CmsUtils.GetCmsDataContent(processedCms);

                var message = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(data));
                pukInfo = message.GetBody<PukInfo>();
            }
            catch (Exception ex)
            {
                // Any failure, from key generation to decryption, ends here, and the method
                // returns null.
                Log.Error("Unable to retrieve PUK from card management service: {0}", ex.Message);
            }

            return pukInfo;
        }

        /// <summary>
        /// Sends a request to get the card mgnt service json web key set.
        /// </summary>
        public JsonWebKeySet JwkSet()
        {
            JsonWebKeySet jsonWebKeySet = null;

            try
            {
                var restRequest = new RestRequest("/jwkset", Method.GET)
                {
                    RequestFormat = DataFormat.Json
                };

                DebugUtils.WriteToLog(Log, client, restRequest);

                // execute request
                var response = client.Execute(restRequest);

                DebugUtils.WriteToLog(Log, client, response);

                if (!response.IsSuccessful)
                {
                    throw new RestServiceException(response.ErrorMessage, restRequest, response, client);
                }

                // A successful body that deserializes to null also makes the method return null.
                jsonWebKeySet = JsonConvert.DeserializeObject<JsonWebKeySet>(response.Content);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to retrieve JWK key set from card management service: {0}", ex.Message);
            }

            return jsonWebKeySet;
        }
    }
}
