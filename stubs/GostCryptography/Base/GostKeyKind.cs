// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;

namespace GostCryptography.Base
{
	/// <summary>
	/// Вид ключа ГОСТ Р 34.10 (по OID открытого ключа сертификата) и его алгоритмы
	/// </summary>
	internal sealed class GostKeyKind
	{
		internal const string UrlPrefix = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";

		internal static readonly GostKeyKind[] All =
		{
			new GostKeyKind("1.2.643.2.2.19", "1.2.643.2.2.35.1", "1.2.643.2.2.30.1", "GOST3411WITHECGOST3410",
				"gostr34102001-gostr3411", "transport-gost2001", typeof(Gost_R3411_94_HashAlgorithm)),
			new GostKeyKind("1.2.643.7.1.1.1.1", "1.2.643.7.1.2.1.1.1", "1.2.643.7.1.1.2.2", "GOST3411-2012-256WITHECGOST3410-2012-256",
				"gostr34102012-gostr34112012-256", "transport-gost2012-256", typeof(Gost_R3411_2012_256_HashAlgorithm)),
			new GostKeyKind("1.2.643.7.1.1.1.2", "1.2.643.7.1.2.1.2.1", "1.2.643.7.1.1.2.3", "GOST3411-2012-512WITHECGOST3410-2012-512",
				"gostr34102012-gostr34112012-512", "transport-gost2012-512", typeof(Gost_R3411_2012_512_HashAlgorithm))
		};

		private GostKeyKind(string oid, string curve, string digestParamSet, string certificateSignatureAlgorithm,
			string signatureAlgorithm, string keyExchangeAlgorithm, Type hashType)
		{
			Oid = oid;
			Curve = curve;
			DigestParamSet = digestParamSet;
			CertificateSignatureAlgorithm = certificateSignatureAlgorithm;
			SignatureAlgorithm = UrlPrefix + signatureAlgorithm;
			KeyExchangeAlgorithm = UrlPrefix + keyExchangeAlgorithm;
			HashType = hashType;
		}

		/// <summary>OID алгоритма открытого ключа</summary>
		internal string Oid { get; }

		/// <summary>OID параметров эллиптической кривой для новых ключей</summary>
		internal string Curve { get; }

		/// <summary>OID параметров хэширования для новых ключей</summary>
		internal string DigestParamSet { get; }

		/// <summary>Имя алгоритма подписи сертификата в BouncyCastle</summary>
		internal string CertificateSignatureAlgorithm { get; }

		/// <summary>Идентификатор алгоритма подписи xml</summary>
		internal string SignatureAlgorithm { get; }

		/// <summary>Идентификатор алгоритма транспорта ключа</summary>
		internal string KeyExchangeAlgorithm { get; }

		/// <summary>Класс алгоритма хэширования</summary>
		internal Type HashType { get; }

		internal GostHashAlgorithm CreateHash()
		{
			return (GostHashAlgorithm)Activator.CreateInstance(HashType);
		}

		/// <summary>
		/// Хэш для согласования ключей VKO: ГОСТ Р 34.11-94 для 2001, ГОСТ Р 34.11-2012 (256 бит)
		/// для обоих ключей 2012 (ключ шифрования ключа имеет длину 256 бит)
		/// </summary>
		internal IDigest CreateAgreementDigest()
		{
			return HashType == typeof(Gost_R3411_94_HashAlgorithm)
				? new Gost3411Digest(Gost28147Engine.GetSBox("D-A"))
				: new Gost3411_2012_256Digest();
		}

		/// <summary>
		/// Метод возвращает вид ключа по OID алгоритма открытого ключа
		/// </summary>
		/// <param name="oid">OID алгоритма открытого ключа</param>
		/// <returns>Вид ключа или <c>null</c>, если ключ не ГОСТ</returns>
		internal static GostKeyKind Find(string oid)
		{
			return All.FirstOrDefault(kind => kind.Oid == oid);
		}

		/// <summary>
		/// Метод возвращает вид ключа по OID алгоритма открытого ключа
		/// </summary>
		/// <param name="oid">OID алгоритма открытого ключа</param>
		/// <exception cref="CryptographicException">Ключ не ГОСТ</exception>
		internal static GostKeyKind Get(string oid)
		{
			return Find(oid) ?? throw new CryptographicException("Алгоритм ключа '" + oid + "' не является алгоритмом ГОСТ Р 34.10.");
		}
	}
}
