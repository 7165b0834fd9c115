// Ignore Spelling: Helpers

using System.Net.Http;
namespace Common.Helpers;
public interface IHttpClientHelper
{
    /// <summary>
    /// ApiHandler takes this client and sets a correlation header on its default headers.
    /// </summary>
    HttpClient HttpClient { get; }
    void ClearSslTrustList();
    void SetSslTrustList(List<string> certStrings);
}
