using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Pkcs;
using Common.Models;
using Tokens.Models;
using Microsoft.Extensions.Logging;

namespace Tokens.Implementations;

/// <summary>
/// Interface for a software token.
/// </summary>
public interface IToken
{
    /// <summary>
    /// Logger used by the token implementations.
    /// </summary>
    ILogger Logger { get; set; }

    /// <summary>
    /// Initialize the token instance.
    /// </summary>
    /// <param name="slots">Slots available</param>
    void Init(List<ISlot> slots);

    /// <summary>
    /// Allows the reading of the token serial number. May not work without first having logged in using an appropriate PIN type.
    /// </summary>
    /// <returns>Token serial number</returns>
    string GetSerialNumber();

    /// <summary>
    /// Returns the currently supported PIN types as a list.
    /// </summary>
    /// <returns>List of supported PIN types</returns>
    List<PinType> GetSupportedPINTypes();

    /// <summary>
    /// Indicates whether a provided slot is supported by the token with a given PIN type.
    /// </summary>
    /// <param name="slot">Slot to test</param>
    /// <param name="type">PIN type</param>
    /// <returns>Whether slot is supported for given PIN type</returns>
    bool IsSlotSupported(ISlot slot, PinType type);

    /// <summary>
    /// Returns the available X509 certificates for a given PIN type as a list.
    /// </summary>
    /// <returns>List of X509Certificate2 instances from the token</returns>
    List<X509Certificate2> GetCertificates(PinType type);

    /// <summary>
    /// Changes PIN code for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="currentPin">Current PIN code</param>
    /// <param name="newPin">New PIN code to replace the current</param>
    void ChangePIN(PinType type, SecureString currentPin, SecureString newPin);

    /// <summary>
    /// Unblocks PIN using PUK.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="newPin">New PIN that replaces the old</param>
    /// <param name="puk">PUK identified by PIN type</param>
    void UnblockPIN(PinType type, SecureString newPin, SecureString puk);

    /// <summary>
    /// Returns the token flags for the last slot with a given PIN type as an ITokenFlags instance. This is NOT available immediately and has to be polled.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <returns>The token flags</returns>
    ITokenFlags GetTokenFlags(PinType type);

    /// <summary>
    /// Has to be called first in order to allow sign, decrypt, verify actions and get available keys.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="pin">PIN code</param>
    void Login(PinType type, SecureString pin);

    /// <summary>
    /// Kills the token login state.
    /// </summary>
    /// <param name="type">PIN type</param>
    void Logout(PinType type);

    /// <summary>
    /// Signs the provided data using a provided certificate and mechanism (depth 2) for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="certificate">ID of certificate</param>
    /// <param name="data">Data to sign</param>
    /// <param name="mechanism">Mechanism (depth 2) used for signature</param>
    /// <returns>The raw signature as byte[]</returns>
    byte[] Sign(PinType type, X509Certificate2 certificate, byte[] data, IMechanism mechanism);

    /// <summary>
    /// Verifies a raw byte[] signature using the provided certificate and mechanism (depth 2) for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="certificate">Signing certificate, containing the public key</param>
    /// <param name="data">Data that was claimed to be signed previously</param>
    /// <param name="signature">The signature byte[] that is being verified</param>
    /// <param name="mechanism">The mechanism (depth 2) the signature is claimed to have</param>
    /// <returns>Whether signature was verified successfully</returns>
    bool Verify(PinType type, X509Certificate2 certificate, byte[] data, byte[] signature, IMechanism mechanism);

    /// <summary>
    /// Decrypts a provided raw byte[] using given certificate and mechanism (depth 2) for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="certificate">Certificate</param>
    /// <param name="encryptedData">The raw encrypted bytes array</param>
    /// <param name="mechanism">The mechanism (depth 2) used to encrypt the data</param>
    /// <returns>The decrypted data as a byte[]</returns>
    byte[] Decrypt(PinType type, X509Certificate2 certificate, byte[] encryptedData, IMechanism mechanism);

    /// <summary>
    /// Generates a CSR using provided details for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="subject">CSR subject (also available as a field)</param>
    /// <param name="keySpec">Available key specification (alias + name)</param>
    /// <returns>The generated CSR as a Pkcs10CertificationRequest</returns>
    Pkcs10CertificationRequest GenerateCsr(PinType type, string subject, KeySpec keySpec);

    /// <summary>
    /// Registers a certificate for use (in Bankid, for example).
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="certificate">Certificate to download</param>
    void DownloadCertificate(PinType type, X509Certificate2 certificate);

    /// <summary>
    /// Deletes certificate with provided parameters.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <param name="certificate">Certificate to deletel</param>
    void DeleteCertificate(PinType type, X509Certificate2 certificate);

    /// <summary>
    /// Returns tokenSlots.
    /// </summary>
    /// <returns></returns>
    Dictionary<PinType, ISlot> GetTokenSlots();

    /// <summary>
    /// Indicates whether the token has blocked PIN for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <returns>Whether the pin is blocked</returns>
    bool IsPinBlocked(PinType type);

    /// <summary>
    /// Indicates whether the token has blocked PUK for a given PIN type.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <returns>Whether the puk is blocked</returns>
    bool IsPukBlocked(PinType type);

    /// <summary>
    /// Indicates whether the token ha a single PIN retry left.
    /// </summary>
    /// <param name="type">PIN type</param>
    /// <returns>Whether there is only one PIN retry left</returns>
    bool IsPinFinalTry(PinType type);
}
