/*
 * Static holders for the shared authentication and card management service instances, plus the
 * request headers they send. Each service is created on first access but not initialized, so
 * callers must call its Initialize before use. The header dictionary is built once, with platform
 * type, OS version string and full assembly version, and then reused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using AuthenticationClient.Properties;
using Common.Models;
using Common.Services;
using CardMgmt.Services;
using NLog;

namespace AuthenticationClient.Services
{
    public static class ServiceManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static IAuthenticationService authenticationService = null;
        private static ICardMgmtService cardMgmtService = null;

        private static Dictionary<string, string> requestHeaders = null;

        public static IAuthenticationService AuthenticationService
        {
            get
            {
                if (authenticationService == null)
                {
                    Log.Debug("Creating new authentication service instance");
                    // The new instance has no REST client until one of its Initialize overloads
                    // runs.
                    authenticationService = new AuthenticationService();
                }

                return authenticationService;
            }

            private set => authenticationService = value;
        }

        public static ICardMgmtService CardMgmtService
        {
            get
            {
                if (cardMgmtService == null)
                {
                    Log.Debug("Creating new card management service instance");
                    cardMgmtService = new CardMgmtService();
                }

                return cardMgmtService;
            }

            private set => cardMgmtService = value;
        }

        public static Dictionary<string, string> GetRequestHeaders()
        {
            // Built once; every later call returns the same dictionary instance, so a change made
            // through it affects every later user.
            if (requestHeaders == null)
            {
                requestHeaders = new Dictionary<string, string>
                {
                    { Constants.HeaderPlatformType, AvailablePlatforms.WINDOWS },
                    { Constants.HeaderPlatformOsVer, Environment.OSVersion.VersionString },
                    { Constants.HeaderAppVersion, Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                };
            }

            return requestHeaders;
        }
    }
}
