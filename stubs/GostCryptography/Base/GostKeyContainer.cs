// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GostCryptography.Base
{
	/// <summary>
	/// Контейнеры закрытых ключей: закрытый ключ сертификата хранится в PKCS#8-файле
	/// &lt;отпечаток&gt;.key в папке ~/.gost-keys
	/// </summary>
	public static class GostKeyContainer
	{
		/// <summary>
		/// Папка контейнеров ключей
		/// </summary>
		public static string Folder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gost-keys"); }
		}

		/// <summary>
		/// Метод создает пару ключей и самоподписанный сертификат для нее, сохраняя закрытый ключ в контейнер
		/// </summary>
		/// <param name="keyAlgorithm">OID алгоритма ключа: 1.2.643.2.2.19, 1.2.643.7.1.1.1.1 или 1.2.643.7.1.1.1.2</param>
		/// <param name="subjectName">Имя владельца, например "CN=Иванов"</param>
		/// <returns>Сертификат без закрытого ключа</returns>
		public static X509Certificate2 CreateCertificate(string keyAlgorithm, string subjectName)
		{
			GostKeyKind kind = GostKeyKind.Get(keyAlgorithm);
			DerObjectIdentifier curve = new DerObjectIdentifier(kind.Curve);
			AsymmetricCipherKeyPair keyPair = GenerateKeyPair(new ECGost3410Parameters(
				new ECNamedDomainParameters(curve, ECGost3410NamedCurves.GetByOid(curve)),
				curve, new DerObjectIdentifier(kind.DigestParamSet), null));

			byte[] serialNumber = RandomNumberGenerator.GetBytes(8);
			serialNumber[0] = (byte)(serialNumber[0] & 0x7F | 0x10);
			X509Name name = new X509Name(subjectName);
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, serialNumber));
			generator.SetIssuerDN(name);
			generator.SetSubjectDN(name);
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
			generator.SetPublicKey(keyPair.Public);
			X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(generator
				.Generate(new Asn1SignatureFactory(kind.CertificateSignatureAlgorithm, keyPair.Private)).GetEncoded());

			Directory.CreateDirectory(Folder);
			File.WriteAllBytes(KeyPath(certificate), PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).GetEncoded());
			return certificate;
		}

		/// <summary>
		/// Метод создает пару ключей ГОСТ Р 34.10 на заданной кривой
		/// </summary>
		internal static AsymmetricCipherKeyPair GenerateKeyPair(ECDomainParameters parameters)
		{
			ECKeyPairGenerator generator = new ECKeyPairGenerator("ECGOST3410");
			generator.Init(new ECKeyGenerationParameters(parameters, new SecureRandom()));
			return generator.GenerateKeyPair();
		}

		/// <summary>
		/// Метод удаляет закрытый ключ сертификата из контейнера
		/// </summary>
		public static void Delete(X509Certificate2 certificate)
		{
			File.Delete(KeyPath(certificate));
		}

		/// <summary>
		/// Метод читает закрытый ключ сертификата из контейнера
		/// </summary>
		/// <exception cref="CryptographicException">Контейнер ключа отсутствует</exception>
		internal static ECPrivateKeyParameters LoadPrivateKey(X509Certificate2 certificate)
		{
			string path = KeyPath(certificate);
			if (!File.Exists(path))
				throw new CryptographicException("Закрытый ключ сертификата " + certificate.Thumbprint + " не найден.");
			return (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(path));
		}

		private static string KeyPath(X509Certificate2 certificate)
		{
			return Path.Combine(Folder, certificate.Thumbprint + ".key");
		}
	}
}
