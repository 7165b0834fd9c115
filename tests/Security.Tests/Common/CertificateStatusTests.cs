/*
 * Checks how CertificateStatusData.FromJson turns a JSON object of named entries into typed
 * revocation statuses and assurance levels, and which entries it drops.
 */
using Common.Models;
using Common.Models.Api;

namespace Security.Tests.Common;

public class CertificateStatusTests
{
    [Fact]
    public void EachRevocationTypeMapsAndBrokenEntriesAreSkipped()
    {
        const string json = """
        {
          "crl": { "revocationStatusData": { "type": "CRL", "status": "REVOKED", "reason": "REVOKED" }, "levelOfAssurance": 3 },
          "u2f": { "revocationStatusData": { "type": "U2F", "status": "ACCEPTED", "credentialId": "abc" }, "levelOfAssurance": 2 },
          "none": { "levelOfAssurance": 4 },
          "ocsp": { "revocationStatusData": { "type": "OCSP", "status": "ACCEPTED", "ocspResponse": "AAAA" } },
          "null": null
        }
        """;

        var statuses = CertificateStatusData.FromJson(json)!;

        // Only crl, u2f and none remain, in document order; the ocsp entry, which has no
        // levelOfAssurance, and the null entry are left out.
        Assert.Equal(new[] { "crl", "u2f", "none" }, statuses.Keys);
        var crl = Assert.IsType<CrlRevocationStatus>(statuses["crl"].RevocationStatus);
        Assert.Equal((CredentialStatus.Revoked, RevocationReason.Revoked, LevelOfAssuranceType.Level3), (crl.Status, crl.Reason, statuses["crl"].LevelOfAssurance));
        var u2f = Assert.IsType<U2FRevocationStatus>(statuses["u2f"].RevocationStatus);
        Assert.Equal((CredentialStatus.Accepted, "abc"), (u2f.Status, u2f.CredentialId));
        // An entry without revocationStatusData still gets a RevocationStatus object, and its
        // status is Undefined.
        Assert.Equal(CredentialStatus.Undefined, statuses["none"].RevocationStatus!.Status);
    }
}
