/*
 * Contract for a token manager that is initialized with local settings and an optional PKCS#11
 * library, then lists tokens and readers, optionally refreshed, and raises TokensChanged when
 * cards or readers change.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using Tokens.Implementations;
using System.Collections.Generic;
using Common.Models;
using Common.Services;
using Net.Pkcs11Interop.Common;

namespace Tokens
{
    public interface ITokenManager 
    {
        event EventHandler TokensChanged;
        ITokenManager Initialize(ILocalConfigurationService settings, IPkcs11Library library = null);
        List<IToken> GetAvailableTokens(bool refresh = false);
        List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false);
        IPkcs11Library GetPkcs11Library();
        bool IsInitialized();

    }
}
