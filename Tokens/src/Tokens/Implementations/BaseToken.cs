using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Common.Helpers;
using Common.Models;

namespace Tokens.Implementations {
	/// <summary>
	/// Base for PKCS#11 tokens: maps each PIN type to one slot and caches at most one R/O and one
	/// R/W session per PIN type. Subclasses decide which PIN types exist and which slot serves
	/// each.
	/// </summary>
	public abstract class BaseToken : IToken {
		protected Dictionary<PinType, ISlot> tokenSlots = new();
		protected Dictionary<PinType, ISession> readOnlySessions = new();
		protected Dictionary<PinType, ISession> readWriteSessions = new();
		protected bool initialized = false;

		public ILogger Logger { get; set; }

		protected BaseToken() {
		}

		public abstract void UnblockPIN(PinType type, SecureString newPin, SecureString puk);
		public abstract List<PinType> GetSupportedPINTypes();
		public abstract bool IsSlotSupported(ISlot label, PinType type);

		/// <summary>
		/// Sessions are opened lazily and then reused. A null entry, as set by Logout, forces a new
		/// session. The call throws KeyNotFoundException if Init gave no slot for pinType.
		/// </summary>
		protected ISession GetSession(PinType pinType, SessionType sessionType) {
			if (sessionType == SessionType.ReadOnly) {
				if (!readOnlySessions.ContainsKey(pinType) || readOnlySessions[pinType] == null) {
					ISlot slot = tokenSlots[pinType];
					readOnlySessions[pinType] = slot.OpenSession(SessionType.ReadOnly);
					Logger?.LogDebug("New R/O session opened (type={type})", pinType);
				}
				Logger?.LogDebug("Returning R/O session (type={type})", pinType);
				return readOnlySessions[pinType];
			} else if (sessionType == SessionType.ReadWrite) {
				if (!readWriteSessions.ContainsKey(pinType) || readWriteSessions[pinType] == null) {
					ISlot slot = tokenSlots[pinType];
					readWriteSessions[pinType] = slot.OpenSession(SessionType.ReadWrite);
					Logger?.LogDebug("New R/W session opened (type={type})", pinType);
				}
				Logger?.LogDebug("Returning R/W session (type={type})", pinType);
				return readWriteSessions[pinType];
			}
			// This is reached only for session types other than ReadOnly and ReadWrite. Callers do
			// not check for null.
			Logger?.LogError("GetSession called for invalid PIN type: {type}", pinType);
			return null;
		}

		/// <summary>
		/// A failure on one slot is logged, and the other slots are still closed. Both caches are
		/// cleared anyway, so the next GetSession opens fresh sessions.
		/// </summary>
		protected void CloseAllSessions() {
			Logger?.LogDebug("Closing all PKCS#11 sessions");
			foreach (var tokenSlot in tokenSlots) {
				try {
					tokenSlot.Value.CloseAllSessions();
				} catch (Exception e) {
					Logger?.LogError(e, "Error while closing all sessions for PIN type {type}: {message}", tokenSlot.Key, e.Message);
				}
			}
			readWriteSessions.Clear();
			readOnlySessions.Clear();
		}

		/// <summary>
		/// Returns null when nothing matches. With more than one match it returns the first handle,
		/// or throws when allowMultiple is false.
		/// </summary>
		protected IObjectHandle FindOneObject(ISession session, List<IObjectAttribute> searchTemplate, string objectDescription, bool allowMultiple = true) {
			IObjectHandle objectHandle = null;
			Logger?.LogDebug("Searching for object: {description}", objectDescription);
			List<IObjectHandle> foundObjects = session.FindAllObjects(searchTemplate);
			if (foundObjects != null && foundObjects.Count > 0) {
				if (foundObjects.Count > 1) {
					Logger?.LogWarning("Found more than one (foundObjects.Count = {count}). First object will be returned.", foundObjects.Count);
					if (!allowMultiple) {
						throw new TokenException(string.Format("More than one {0} found on token", objectDescription));
					}
				} else {
					Logger?.LogDebug("Found object: {description}", objectDescription);
				}
				objectHandle = foundObjects[0];
			} else {
				Logger?.LogError("Could not find object: {description}", objectDescription);
			}
			return objectHandle;
		}

		/// <summary>
		/// Returns null when the attribute cannot be read. Callers treat null as "not found".
		/// </summary>
		protected byte[] GetAttributeAsByteArray(ISession session, IObjectHandle objectHandle, CKA attributeKey) {
			byte[] result = null;
			List<CKA> attributes = new List<CKA>() { attributeKey };
			List<IObjectAttribute> attributeList = session.GetAttributeValue(objectHandle, attributes);
			if (attributeList.Count > 0) {
				result = attributeList[0].GetValueAsByteArray();
			} else {
				Logger?.LogError("Object attribute does not exist: {key}", attributeKey.ToString());
			}
			return result;
		}

		/// <summary>
		/// Initialize the token and select the slots for each supported PIN type.
		/// </summary>
		public virtual void Init(List<ISlot> slots) {
			try {
				// Every slot is checked, and a later slot that qualifies replaces an earlier one.
				// The last matching slot wins for each PIN type.
				foreach (ISlot slot in slots) {
					// Select slot for authentication
					if (GetSupportedPINTypes().Contains(PinType.Authentication) && IsSlotSupported(slot, PinType.Authentication)) {
						Logger?.LogDebug("Using slot {id} for authentication", slot.SlotId);
						tokenSlots[PinType.Authentication] = slot;
					}
					// Select slot for signature
					if (GetSupportedPINTypes().Contains(PinType.Signature) && IsSlotSupported(slot, PinType.Signature)) {
						Logger?.LogDebug("Using slot {id} for signature", slot.SlotId);
						tokenSlots[PinType.Signature] = slot;
					}
				}
				// An authentication slot is required. A missing signature slot is allowed here and
				// only fails later, when the signature PIN is used.
				if (!tokenSlots.ContainsKey(PinType.Authentication)) {
					throw new TokenException("No authentication slot found on token.");
				}
				initialized = true;
			} catch (Exception e) {
				// Every failure, including the missing-slot TokenException, is wrapped again, so
				// initialized stays false.
				throw new TokenException(string.Format("Error during call to Init: {0}", e.Message), e);
			}
		}

		public virtual string GetSerialNumber() {
			try {
				return tokenSlots[PinType.Authentication].GetTokenInfo().SerialNumber;
			} catch (Exception e) {
				throw new TokenException("Error during call to GetSerialNumber", e);
			}
		}

		/// <summary>
		/// Gets a list of certificates on the token.
		/// </summary>
		/// <returns>A list of certificates on the token.</returns>
		public virtual List<X509Certificate2> GetCertificates(PinType type) {
			VerifyInitialized();
			VerifyPINType(type);
			List<X509Certificate2> certificates = new List<X509Certificate2>();
			try {
				// Certificates are public objects, so a R/O session that has not been logged in is
				// enough.
				ISession session = GetSession(type, SessionType.ReadOnly);
		
				// Define an attribute template matching certificate objects
				List<IObjectAttribute> template = new List<IObjectAttribute> {
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
				};
		
				// Find objects matching the template
				List<IObjectHandle> foundObjects = session.FindAllObjects(template);
				// Define a list of the attribute(s) we want to return in the result(s)
				List<CKA> attributes = new List<CKA> { CKA.CKA_VALUE};
				foreach (IObjectHandle objectHandle in foundObjects)
				{
					List<IObjectAttribute> objectAttributes = session.GetAttributeValue(objectHandle, attributes);
					if( objectAttributes.Count > 0) {
						certificates.Add(new X509Certificate2(objectAttributes[0].GetValueAsByteArray()));
                    }
					else
					{
						// A certificate object whose value cannot be read makes the whole listing
						// fail instead of returning a partial list.
						throw new TokenException("Could not read certificate object value");
					}
				}
			}
			catch (Exception e)
			{
				// A TokenException is rethrown unchanged so it is not wrapped twice. Any other
				// exception gets one TokenException wrapper.
				if (e is TokenException) {
					// Re-throw original exception
					throw;
				}
				// Wrap other exceptions
				throw new TokenException("Error during call to GetCertificates", e);
			}
			return certificates;
		}

		/// <summary>
		/// Changes the specified PIN to the new value.
		/// </summary>
		/// <param name="type">The PIN type to change.</param>
		/// <param name="currentPin">The current PIN.</param>
		/// <param name="newPin">The new PIN.</param>
		public virtual void ChangePIN(PinType type, SecureString currentPin, SecureString newPin) {
			VerifyInitialized();
			VerifyPINType(type);
			ISession session = GetSession(type, SessionType.ReadWrite);
			// The nested callbacks keep both PIN buffers alive only while SetPin runs.
			SecureStringHelper.ProcessSecureString(currentPin, currentPinBuf => {
				SecureStringHelper.ProcessSecureString(newPin, newPinBuf => {
					Logger?.LogDebug("Calling SetPin");
					session.SetPin(currentPinBuf, newPinBuf);
				});
			});
		}

		/// <summary>
		/// Gets the current flags for the token.
		/// </summary>
		/// <returns>The current flags for the token.</returns>
		public virtual ITokenFlags GetTokenFlags(PinType type) {
			VerifyInitialized();
			VerifyPINType(type);
			try {
				return tokenSlots[type].GetTokenInfo().TokenFlags;
			} catch (Exception e) {
				throw new TokenException("Error during call to GetTokenFlags", e);
			}
		}

		/// <summary>
		/// Log in the specfied PIN type
		/// </summary>
		/// <param name="type">The PIN type to use to log in.</param>
		/// <param name="pin">The PIN to use to log in.</param>
		public virtual void Login(PinType type, SecureString pin) {
			VerifyInitialized();
			VerifyPINType(type);
			ISession session = GetSession(type, SessionType.ReadWrite);
			SecureStringHelper.ProcessSecureString(pin, pinBuf => {
				// The signature PIN logs in as the normal user too: a CKU_CONTEXT_SPECIFIC login is
				// only accepted inside a started operation on a CKA_ALWAYS_AUTHENTICATE key.
				if (type == PinType.Signature) {
					Logger?.LogDebug("Calling C_Login as CKU_USER (signature PIN)");
					session.Login(CKU.CKU_USER, pinBuf);
				} else {
					Logger?.LogDebug("Calling C_Login as CKU_USER");
					session.Login(CKU.CKU_USER, pinBuf);
				}
			});
		}

		/// <summary>
		/// Log out the specfied PIN type
		/// </summary>
		/// <param name="type">The PIN type to use to log out.</param>
		public virtual void Logout(PinType type) {
			VerifyInitialized();
			VerifyPINType(type);
			ISession session = GetSession(type, SessionType.ReadWrite);
			try {
				session.Logout();
			} catch (Pkcs11Exception e) {
				// Logging out while already logged out is not an error, so Logout can be called
				// again safely.
				if (e.RV == CKR.CKR_USER_NOT_LOGGED_IN) {
					Logger?.LogDebug("Logout not needed since already logged out");
				} else {
					throw e;
				}
			}

			// Close R/O session
			readOnlySessions.GetValueOrDefault(type)?.CloseSession();
			readOnlySessions[type] = null;
		}

		/// <summary>
		/// Decrypts/signs the specified data.
		/// </summary>
		/// <param name="type">The PIN type to use to sign.</param>
		/// <param name="certificate">The X509Certificate2 certificate.</param>
		/// <param name="data">The data to encrypt/sign.</param>
		/// <param name="mechanism">The signing mechanism to use.</param>
		/// <returns>The encrypted/signed data.</returns>
		public virtual byte[] Sign(PinType type, X509Certificate2 certificate, byte[] data, IMechanism mechanism) {
			VerifyInitialized();
			VerifyPINType(type);

			byte[] signedData = null;
			// The private key is found through the certificate's CKA_ID in a R/O session. Login
			// state applies to all sessions of the application on that token. Returns null when no
			// certificate or key is found.
			ISession session = GetSession(type, SessionType.ReadOnly);
			if (FindKeyHandle(session, certificate, true, out IObjectHandle privateKeyHandle, out byte[] ckaId)) {
				signedData = session.Sign(mechanism, privateKeyHandle, data);
			}
			return signedData;
		}

		/// <summary>
		/// Decrypts/signs the specified data.
		/// </summary>
		/// <param name="type">The PIN type to use to sign.</param>
		/// <param name="certificate">The certificate.</param>
		/// <param name="encryptedData">The encrypted data.</param>
		/// <param name="mechanism">The decrypting mechanism.</param>
		/// <returns>
		/// The unencrypted data.
		/// </returns>
		public byte[] Decrypt(PinType type, X509Certificate2 certificate, byte[] encryptedData, IMechanism mechanism) {
			VerifyInitialized();
			VerifyPINType(type);

			byte[] signedData = null;
			ISession session = GetSession(type, SessionType.ReadOnly);
			if (FindKeyHandle(session, certificate, true, out IObjectHandle privateKeyHandle, out byte[] ckaId)) {
				signedData = session.Decrypt(mechanism, privateKeyHandle, encryptedData);
			}
			return signedData;
		}

		/// <summary>
		/// Verifies the specified signature.
		/// </summary>
		/// <param name="type">The PIN type.</param>
		/// <param name="certificate">The X509Certificate2 certificate.</param>
		/// <param name="data">The data to verify.</param>
		/// <param name="signature">The signature to use to verify.</param>
		/// <param name="mechanism">The verifying mechanism to use.</param>
		/// <returns>A boolean indicating if the signature was verified.</returns>
		public virtual bool Verify(PinType type, X509Certificate2 certificate, byte[] data, byte[] signature, IMechanism mechanism) {
			VerifyInitialized();
			VerifyPINType(type);

			bool verifySuccess = false;
			ISession session = GetSession(type, SessionType.ReadWrite);
			// Uses the public key object that shares the certificate's CKA_ID. Returns false when
			// no key is found, just as it does for a signature that fails to verify.
			if (FindKeyHandle(session, certificate, false, out IObjectHandle publicKeyHandle, out byte[] ckaId)) {
				session.Verify(mechanism, publicKeyHandle, data, signature, out verifySuccess);
			}
			return verifySuccess;
		}

		/// <summary>
		/// Generates a CSR signed by the private key associated with the PIN type.
		/// Search for existing keypair in the specified slot via CKAID, if no keypair exists with the specified CKAID, one will be generated.
		/// </summary>
		/// <param name="type">The PIN type.</param>
		/// <param name="subject">The subject of the certificate.</param>
		/// <param name="keySpec">The key specification whose key ID selects the keypair to use.</param>
		/// <returns>A (certificate) signing request</returns>
		public virtual Pkcs10CertificationRequest GenerateCsr(PinType type, string subject, KeySpec keySpec) {
			VerifyInitialized();
			VerifyPINType(type);

			Pkcs10CertificationRequestDelaySigned csr = null;
			RsaKeyParameters publicKey = null;
			ISession session = GetSession(type, SessionType.ReadWrite);
			if (GetOrGenerateKeyPair(session, keySpec, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle, out byte[] ckaIdBytes)) {
				// Read public key parameters for signing keypair
				List<CKA> attributes = new List<CKA> { CKA.CKA_KEY_TYPE, CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT };
				Logger?.LogDebug("Reading attributes from public key object");
				List<IObjectAttribute> attributeList = session.GetAttributeValue(publicKeyHandle, attributes);
				if (attributeList.Count > 0) {
					// The attributes come back in the order they were requested, so index 0 is the
					// key type, index 1 the modulus and index 2 the exponent. Changing the request
					// list changes these indices. The uint casts compare only the low 32 bits of
					// the key type.
					if ((uint)attributeList[0].GetValueAsUlong() != (uint)CKK.CKK_RSA) {
						throw new NotSupportedException("Currently only RSA keys are supported");
					}
					// Sign value 1 reads the token's big-endian bytes as an unsigned number, so a
					// leading byte of 0x80 or higher does not give a negative modulus.
					BigInteger modulus = new BigInteger(1, attributeList[1].GetValueAsByteArray());
					BigInteger publicExponent = new BigInteger(1, attributeList[2].GetValueAsByteArray());
					publicKey = new RsaKeyParameters(false, modulus, publicExponent);
				} else {
					Logger?.LogWarning("Could not read public key information from token.");
				}
				// Create CSR
				if (publicKey != null) {
					Logger?.LogDebug("Creating PKCS#10 from public key parameters");
					// The CSR is built unsigned. The token then signs GetDataToSign() with
					// SHA256-RSA, and that signature is put into the request. The mechanism here
					// has to match the Sha256WithRsaEncryption OID in the request.
					csr = new Pkcs10CertificationRequestDelaySigned(PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, new X509Name(subject), publicKey, null);
					IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
					byte[] signedData = session.Sign(mechanism, privateKeyHandle, csr.GetDataToSign());
					csr.SignRequest(new DerBitString(signedData));
					Logger?.LogDebug("PKCS#10 request successfully generated and signed");
					// Update CKA_ID map in case this request is for renewal
					ckaIdMappings[keySpec.KeyId] = ckaIdBytes;
				} else {
					Logger?.LogError("Could not create public key parameters from token");
				}
			}
			return csr;
		}

		/// <summary>
		/// Imports the specified certificate. Searches for a suitable keypair (based on the CKA_ID and public key). If not found the import fails.
		/// </summary>
		/// <param name="type">The PIN type.</param>
		/// <param name="certificate">The certificate.</param>
		public void DownloadCertificate(PinType type, X509Certificate2 certificate) {
			VerifyInitialized();
			VerifyPINType(type);

			IObjectHandle publicKeyHandle = null;
			byte[] ckaId = null;

			string commonName = CertificateHelper.GetCommonName(certificate);
			string organization = CertificateHelper.GetOrganizationName(certificate) ?? "";

			string label = commonName;
			// The label is the common name, followed by ", organization" when an organization is
			// present. For example, CN "Jane" with O "Acme" gives "Jane, Acme".
			if (organization != null && organization.Length > 0) {
				label += string.Format(", {0}", organization);
			}

			ISession session = GetSession(type, SessionType.ReadWrite);

			// Retrieve the public key (only modulus and exponent are important) from the certificate and check if we can already find a public key on the token
			if (certificate != null) {
				// Only an RSA key is accepted; for any other key GetRSAPublicKey gives null and the
				// export throws.
				System.Security.Cryptography.RSAParameters certificatePublicParameters = certificate.GetRSAPublicKey()!.ExportParameters(false);
				List<IObjectAttribute> certificateSearchTemplate = new List<IObjectAttribute>() {
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, certificatePublicParameters.Modulus),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, certificatePublicParameters.Exponent)
				};
				// The public key is matched by modulus and exponent rather than by label, so the
				// certificate is attached to whichever on-token key pair it actually certifies.
				publicKeyHandle = FindOneObject(session, certificateSearchTemplate, "public key", true);
			}
			if (publicKeyHandle != null) {
				ckaId = GetAttributeAsByteArray(session, publicKeyHandle, CKA.CKA_ID);
			}

			// Check if we found a key pair
			if (ckaId != null) {
				// Create the object attributes for the new certificate and import it
				List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>() {
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, HexHelper.FromHexString(certificate.SerialNumber)),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, certificate.RawData)
				};
				Logger?.LogDebug("Writing certificate object to token");
				session.CreateObject(objectAttributes);
			} else {
				throw new TokenException("Cannot download certificate. Cannot find matching key pair on token.");
			}
		}

		/// <summary>
		/// Deletes the specified certificate from the specified slot.
		/// </summary>
		/// <param name="type">The PIN type.</param>
		/// <param name="certificate">The certificate to delete.</param>
		public void DeleteCertificate(PinType type, X509Certificate2 certificate) {
			VerifyInitialized();
			VerifyPINType(type);

			// Get certificate parameters
			byte[] issuerName = certificate.IssuerName.RawData;
			byte[] subjectName = certificate.SubjectName.RawData;
			byte[] serialNumber = HexHelper.FromHexString(certificate.SerialNumber);

			ISession session = GetSession(type, SessionType.ReadWrite);

			// Define an attribute template matching the certificate to delete
			List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>() {
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, issuerName),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, subjectName),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, serialNumber)
			};

			// Find objects matching the template
			List<IObjectHandle> foundObjects = session.FindAllObjects(objectAttributes);
			// Deletion needs exactly one match. Issuer, subject and serial number together should
			// be unique, so more than one match is treated as an error and nothing is deleted.
			if (foundObjects.Count == 1) {
				Logger?.LogDebug("Deleting certificate from token (Serialnumber: {number}, Subject: {subject}, Issuer: {issuer})", certificate.SerialNumber, certificate.Subject, certificate.Issuer);
				// We found a matching object, now simply destroy it
				session.DestroyObject(foundObjects[0]);
			} else if (foundObjects.Count == 0) {
				throw new TokenException("Cannot delete certificate. No matching certificate found.");
			} else if (foundObjects.Count > 1) {
				throw new TokenException("Cannot delete certificate. More then one certificate found.");
			}
		}

		/// <summary>
		/// Indicates if the token PIN is blocked.
		/// </summary>
		/// <returns>A boolean indicating whether the token PIN is blocked.</returns>
		public virtual bool IsPinBlocked(PinType type) {
			return GetTokenFlags(type).UserPinLocked;
		}

		/// <summary>
		/// Indicates if the token PUK is blocked.
		/// </summary>
		/// <returns>A boolean indicating whether the token PUK is blocked.</returns>
		public virtual bool IsPukBlocked(PinType type) {
			return GetTokenFlags(type).SoPinLocked;
		}

		/// <summary>
		/// Indicates if the token PIN is on its final try.
		/// </summary>
		/// <returns>A boolean indicating whether only one PIN attempt is left.</returns>
		public virtual bool IsPinFinalTry(PinType type) {
			return GetTokenFlags(type).UserPinFinalTry;
		}

		/// <summary>
		/// Gets the token slots.
		/// </summary>
		/// <returns>A dictionary, indexed by key (PinType), containing all found token slots.</returns>
		public virtual Dictionary<PinType, ISlot> GetTokenSlots() {
			return tokenSlots;
		}

		protected void VerifyInitialized() {
			if (!initialized) {
				throw new TokenException("Token is not initialized. This must be made through a call to init()");
			}
		}

		protected void VerifyPINType(PinType type) {
			if (!GetSupportedPINTypes().Contains(type)) {
				throw new TokenException("Unsupported PIN type (" + type.ToString() + ")");
			}
		}

		/// <summary>
		/// The issuer and serial number are enough to identify a certificate. The subject is not
		/// part of the search.
		/// </summary>
		protected virtual List<IObjectAttribute> GetCertificateSearchTemplate(ISession session, X509Certificate2 certificate) {
			return new List<IObjectAttribute>() {
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, HexHelper.FromHexString(certificate.SerialNumber)),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
			};
		}

		protected virtual List<IObjectAttribute> GetKeySearchTemplate(ISession session, byte[] ckaId, bool privateKey) {
			return new List<IObjectAttribute>() {
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, (privateKey) ? CKO.CKO_PRIVATE_KEY : CKO.CKO_PUBLIC_KEY),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),
				session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
			};
		}

		/// <summary>
		/// Static, so the key ID to CKA_ID map is shared by every token instance in the process,
		/// not kept per token.
		/// </summary>
		protected static readonly Dictionary<string, byte[]> ckaIdMappings = new Dictionary<string, byte[]>();

		protected virtual bool GetOrGenerateKeyPair(ISession session, KeySpec keySpec, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle, out byte[] ckaId) {
			if (keySpec?.KeyId == null) {
				throw new NotImplementedException("Unspecified key ID is not supported");
			}

			// Convert keyId to CKA_ID
			ckaId = Encoding.ASCII.GetBytes(keySpec.KeyId);

			// Check if private key already exists
			privateKeyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, true), string.Format("private key with CKA_ID = {0}", HexHelper.ToHexString(ckaId)), true);
			// An existing private key is reused without checking its size or type against keySpec.
			// If it has no public key object, publicKeyHandle is null and the method returns
			// false.
			if (privateKeyHandle != null) {
				// Look for public key
				publicKeyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, false), string.Format("public key with CKA_ID = {0}", HexHelper.ToHexString(ckaId)), true);
			} else {
				// Create keys
				IMechanism keyPairGenerationmechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
				List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>
				{
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, ulong.Parse(keySpec.Specification)),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 }),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
				};
				List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>
				{
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ALWAYS_AUTHENTICATE, keySpec.Type == KeySpecType.Sign),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
				};
				
				// Generate key pair
				Logger?.LogDebug("Generating new key pair (Key ID = {id}", keySpec.KeyId);
				session.GenerateKeyPair(keyPairGenerationmechanism, publicKeyAttributes, privateKeyAttributes, out publicKeyHandle, out privateKeyHandle);
				Logger?.LogDebug("Keypair successfully generated");
			}
			// The return is false when either handle is missing. Callers then skip their work and
			// return null instead of throwing.
			return publicKeyHandle != null && privateKeyHandle != null && ckaId != null;
		}

		protected virtual bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId) {
			// Convert keyId to CKA_ID
			ckaId = Encoding.ASCII.GetBytes(keyId);
			keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
			return keyHandle != null && ckaId != null;
		}

		/// <summary>
		/// Chain of lookups: the certificate is found by issuer and serial number, its CKA_ID is
		/// read, and the key with that CKA_ID and the requested class is returned. A missing link
		/// at any step gives false and null outputs.
		/// </summary>
		protected bool FindKeyHandle(ISession session, X509Certificate2 certificate, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId) {
			ckaId = null;
			keyHandle = null;

			Logger?.LogDebug("Finding {key} handle for certificate (Serialnumber={number}, Issuer={issuer})",
				privateKey ? "private key" : "public key", certificate.SerialNumber, certificate.IssuerName.Name);

			// Search for matching certificate
			IObjectHandle certificateObjectHandle = FindOneObject(session, GetCertificateSearchTemplate(session, certificate), "certificate", true);
			if (certificateObjectHandle != null) {
				// Read CKA_ID
				List<CKA> certificateAttributes = new List<CKA>() { CKA.CKA_ID };
				List<IObjectAttribute> certificateAttributeList = session.GetAttributeValue(certificateObjectHandle, certificateAttributes);
				if (certificateAttributeList.Count > 0) {
					ckaId = certificateAttributeList[0].GetValueAsByteArray();
					Logger?.LogDebug("Read CKA_ID for certificate from token (CKA_ID={id}, Serialnumber={number}, Issuer={issuer})", HexHelper.ToHexString(ckaId), certificate.SerialNumber, certificate.IssuerName.Name);
				} else {
					Logger?.LogWarning("Could not read CKA_ID from token for certificate (Serialnumber={number}, Issuer={issuer})", certificate.SerialNumber, certificate.IssuerName.Name);
				}
			}
			if (ckaId != null) {
				// Use CKA_ID to search for the key handle
				keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
			}
			return keyHandle != null && ckaId != null;
		}
	}
}
