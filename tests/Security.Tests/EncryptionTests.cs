/*
 * Checks the SOAP encryption helpers end to end. A document encrypted for a recipient certificate
 * must hide its text, name the expected key-transport algorithm and carry the sender certificate.
 * It must decrypt back to the identical XML only with the recipient's certificate. The last test
 * checks that a signed SOAP envelope still verifies after an encrypt-decrypt round trip.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography;
using GostCryptography.Base;
using Xunit;

namespace Security.Tests
{
	public class EncryptionTests : IClassFixture<Certificates>
	{
		private readonly Certificates _certificates;

		public EncryptionTests(Certificates certificates)
		{
			_certificates = certificates;
		}

		/// <summary>
		/// Every call uses the CryptoPro_2012_512 provider type, and the result is reparsed from
		/// its text so that later checks see the serialized form.
		/// </summary>
		private static XmlDocument Encrypt(XmlDocument document, X509Certificate2 recipient, X509Certificate2 sender, bool fss = false)
		{
			XmlDocument encrypted = XmlGOSTCryptoUtils.EncryptSoapRequest(document, recipient, sender,
				ProviderType.CryptoPro_2012_512, out Exception exception, fss);
			Assert.True(exception == null, exception?.ToString());
			return SigningTests.Load(encrypted.OuterXml);
		}

		[Theory]
		[InlineData(Certificates.Gost2001, false, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")]
		[InlineData(Certificates.Gost2012_256, true, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")]
		[InlineData(Certificates.Gost2012_512, false, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")]
		public void EncryptedDocumentDecryptsForRecipient(string keyAlgorithm, bool fss, string keyTransport)
		{
			X509Certificate2 recipient = _certificates.Create(keyAlgorithm);
			X509Certificate2 sender = _certificates.Create();
			XmlDocument encrypted = Encrypt(SigningTests.Load(SigningTests.Document), recipient, sender, fss);

			// The plain text word from the sample document must not survive encryption.
			Assert.DoesNotContain("Сведения", encrypted.OuterXml);
			XmlElement encryptedKey = (XmlElement)encrypted.GetElementsByTagName("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl)[0];
			Assert.Equal(keyTransport, encryptedKey["EncryptionMethod", EncryptedXml.XmlEncNamespaceUrl].GetAttribute("Algorithm"));
			// The sender certificate travels base64-encoded inside the EncryptedKey's
			// X509Certificate element.
			Assert.Equal(Convert.ToBase64String(sender.RawData),
				encryptedKey.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText);

			XmlDocument decrypted = XmlGOSTCryptoUtils.DecryptSoapRequest(encrypted, recipient, out Exception exception);
			Assert.Null(exception);
			// Comparing this with the OuterXml of a freshly parsed original shows that the
			// decrypted markup equals the original exactly.
			Assert.Equal(SigningTests.Load(SigningTests.Document).OuterXml, decrypted.OuterXml);
		}

		[Fact]
		public void AnotherCertificateCannotDecrypt()
		{
			X509Certificate2 recipient = _certificates.Create();
			XmlDocument encrypted = Encrypt(SigningTests.Load(SigningTests.Document), recipient, recipient);
			// Decrypting with an unrelated certificate gives null and reports a
			// CryptographicException through the out parameter.
			Assert.Null(XmlGOSTCryptoUtils.DecryptSoapRequest(encrypted, _certificates.Create(), out Exception exception));
			Assert.IsType<CryptographicException>(exception);
		}

		[Fact]
		public void SignedSoapStillVerifiesAfterDecryption()
		{
			X509Certificate2 certificate = _certificates.Create();
			XmlDocument signed = XmlGOSTCryptoUtils.SignSOAP(SigningTests.Load(string.Format(SigningTests.Soap, "")), certificate,
				"//soapenv:Body", "body", "actor", out _);
			// The same certificate signs, encrypts and decrypts. Exceptions from the helpers are
			// discarded here, so any failure shows up only in the final verification.
			XmlDocument decrypted = XmlGOSTCryptoUtils.DecryptSoapRequest(Encrypt(signed, certificate, certificate), certificate, out _);
			Assert.Equal("Id=\"body\": Подпись подтверждена", SigningTests.Verify(decrypted, certificate));
		}
	}
}
