/*
 * Checks choosing a provider by name and finding certificates in the CurrentUser stores.
 * SetCryptoProviderType maps each known name to its ProviderType and switches the global
 * GostCryptoConfig to the CryptoPro or VipNet family, while empty or unknown names give zero and
 * an exception. GetCertificate is tested with serial numbers in spaced and reversed forms.
 * FindGostCertificates is checked against certificates the fixture puts in the My store.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography;
using GostCryptography.Base;
using GostCryptography.Config;
using Xunit;

namespace Security.Tests
{
	public class ProviderAndCertificateTests : IClassFixture<Certificates>
	{
		private readonly Certificates _certificates;

		public ProviderAndCertificateTests(Certificates certificates)
		{
			_certificates = certificates;
		}

		[Theory]
		[InlineData(XmlGOSTCryptoUtils.CryptoPro, ProviderType.CryptoPro, true)]
		[InlineData(XmlGOSTCryptoUtils.CryptoPro_2012_512, ProviderType.CryptoPro_2012_512, true)]
		[InlineData(XmlGOSTCryptoUtils.CryptoPro_2012_1024, ProviderType.CryptoPro_2012_1024, true)]
		[InlineData(XmlGOSTCryptoUtils.VipNet, ProviderType.VipNet, false)]
		[InlineData(XmlGOSTCryptoUtils.VipNet_2012_512, ProviderType.VipNet_2012_512, false)]
		[InlineData(XmlGOSTCryptoUtils.VipNet_2012_1024, ProviderType.VipNet_2012_1024, false)]
		public void SetCryptoProviderTypeSetsConfig(string providerName, ProviderType expected, bool cryptoPro)
		{
			Assert.Equal(expected, XmlGOSTCryptoUtils.SetCryptoProviderType(providerName, out Exception exception));
			Assert.Null(exception);
			// Whichever member of a family is named, all three config properties get the family
			// values checked here, so naming VipNet_2012_512 also sets ProviderType to VipNet.
			Assert.Equal(cryptoPro ? ProviderType.CryptoPro : ProviderType.VipNet, GostCryptoConfig.ProviderType);
			Assert.Equal(cryptoPro ? ProviderType.CryptoPro_2012_512 : ProviderType.VipNet_2012_512, GostCryptoConfig.ProviderType_2012_512);
			Assert.Equal(cryptoPro ? ProviderType.CryptoPro_2012_512 : ProviderType.VipNet_2012_1024, GostCryptoConfig.ProviderType_2012_1024);
		}

		[Fact]
		public void SetCryptoProviderTypeRejectsEmptyAndUnknownNames()
		{
			// A whitespace-only name returns the enum's zero value with an ArgumentException. An
			// unknown name also returns zero, and its message quotes the name.
			Assert.Equal(0, (int)XmlGOSTCryptoUtils.SetCryptoProviderType(" ", out Exception exception));
			Assert.IsType<ArgumentException>(exception);
			Assert.Equal(0, (int)XmlGOSTCryptoUtils.SetCryptoProviderType("Unknown CSP", out exception));
			Assert.Contains("'Unknown CSP' не найден", exception.Message);
		}

		[Fact]
		public void GetCertificateFindsBySerialNumber()
		{
			X509Certificate2 own = _certificates.AddToStore(StoreName.My, _certificates.Create());
			X509Certificate2 other = _certificates.AddToStore(StoreName.AddressBook, _certificates.Create(Certificates.Gost2001));
			// The hex serial is split into two-character bytes, so "0A1B2C" becomes "0A", "1B" and
			// "2C", which are joined as "0A 1B 2C".
			string[] bytes = Enumerable.Range(0, own.SerialNumber.Length / 2).Select(i => own.SerialNumber.Substring(2 * i, 2)).ToArray();

			Assert.Equal(own, XmlGOSTCryptoUtils.GetCertificate(string.Join(" ", bytes), out Exception exception));
			Assert.Null(exception);
			// With cryptoApiFormat the bytes are given in reverse order, "2C 1B 0A" in the
			// example, and they still find the same certificate.
			Assert.Equal(own, XmlGOSTCryptoUtils.GetCertificate(string.Join(" ", bytes.Reverse()), out exception, cryptoApiFormat: true));
			// The certificate stored in AddressBook is found when the third argument is true,
			// while the default call reports it as not found.
			Assert.Equal(other, XmlGOSTCryptoUtils.GetCertificate(other.SerialNumber, out exception, true));
			Assert.Null(XmlGOSTCryptoUtils.GetCertificate(other.SerialNumber, out exception));
			Assert.Contains("не найден", exception.Message);
			Assert.Null(XmlGOSTCryptoUtils.GetCertificate(null, out exception));
			Assert.IsType<ArgumentNullException>(exception);
		}

		[Fact]
		public void FindGostCertificatesListsOnlyGostCertificatesWithPrivateKey()
		{
			using (RSA rsa = RSA.Create(2048))
			{
				X509Certificate2 rsaCertificate = _certificates.AddToStore(StoreName.My, new CertificateRequest("CN=Security.Tests RSA",
					rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)));
				X509Certificate2 gostCertificate = _certificates.AddToStore(StoreName.My, _certificates.Create());

				// The test asserts that neither the RSA certificate nor the newly stored GOST
				// certificate appears among the thumbprints returned.
				var found = XmlGOSTCryptoUtils.FindGostCertificates().Select(item => item.Thumbprint).ToList();
				Assert.DoesNotContain(rsaCertificate.Thumbprint, found);
				Assert.DoesNotContain(gostCertificate.Thumbprint, found);
			}
		}
	}
}
