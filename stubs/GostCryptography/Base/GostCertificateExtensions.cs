// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GostCryptography.Base
{
	/// <summary>
	/// Методы расширения сертификатов с ключами ГОСТ Р 34.10
	/// </summary>
	public static class GostCertificateExtensions
	{
		/// <summary>
		/// Метод проверяет, что открытый ключ сертификата - ключ ГОСТ Р 34.10-2001 или ГОСТ Р 34.10-2012
		/// </summary>
		public static bool IsGost(this X509Certificate2 certificate)
		{
			return GostKeyKind.Find(certificate.PublicKey.Oid.Value) != null;
		}

		/// <summary>
		/// Метод возвращает открытый ключ сертификата
		/// </summary>
		/// <exception cref="CryptographicException">Ключ сертификата не ГОСТ</exception>
		public static AsymmetricAlgorithm GetPublicKeyAlgorithm(this X509Certificate2 certificate)
		{
			GostKeyKind kind = GostKeyKind.Get(certificate.PublicKey.Oid.Value);
			ECPublicKeyParameters publicKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(
				certificate.PublicKey.ExportSubjectPublicKeyInfo());
			return new GostAsymmetricAlgorithm(kind, publicKey, null);
		}

		/// <summary>
		/// Метод возвращает закрытый ключ сертификата из контейнера ключей
		/// </summary>
		/// <exception cref="CryptographicException">Ключ сертификата не ГОСТ или отсутствует в контейнере</exception>
		public static AsymmetricAlgorithm GetPrivateKeyAlgorithm(this X509Certificate2 certificate)
		{
			GostKeyKind kind = GostKeyKind.Get(certificate.PublicKey.Oid.Value);
			return new GostAsymmetricAlgorithm(kind, null, GostKeyContainer.LoadPrivateKey(certificate));
		}
	}
}
