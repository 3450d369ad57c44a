// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Security.Cryptography;
using GostCryptography.Base;

namespace GostCryptography.Gost_R3410
{
	/// <summary>
	/// Описание подписи ГОСТ Р 34.10 для SignedXml: хэш THash, подпись ключом GostAsymmetricAlgorithm
	/// </summary>
	public sealed class Gost_R3410_SignatureDescription<THash> : SignatureDescription where THash : GostHashAlgorithm, new()
	{
		public Gost_R3410_SignatureDescription()
		{
			KeyAlgorithm = typeof(GostAsymmetricAlgorithm).AssemblyQualifiedName;
		}

		public override HashAlgorithm CreateDigest()
		{
			return new THash();
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			return new Gost_R3410_SignatureFormatter(key);
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			return new Gost_R3410_SignatureDeformatter(key);
		}
	}

	/// <summary>
	/// Регистрация алгоритмов подписи и хэширования ГОСТ в CryptoConfig
	/// </summary>
	internal static class Gost_R3410_Algorithms
	{
		/// <summary>
		/// Метод регистрирует описания подписи и алгоритмы хэширования под их идентификаторами
		/// </summary>
		internal static void Register()
		{
			foreach (GostKeyKind kind in GostKeyKind.All)
			{
				using (GostHashAlgorithm hash = kind.CreateHash())
				{
					CryptoConfig.AddAlgorithm(kind.HashType, hash.AlgorithmName);
				}
				CryptoConfig.AddAlgorithm(typeof(Gost_R3410_SignatureDescription<>).MakeGenericType(kind.HashType),
					kind.SignatureAlgorithm);
			}
		}
	}

	/// <summary>
	/// Формирование подписи ГОСТ Р 34.10
	/// </summary>
	public sealed class Gost_R3410_SignatureFormatter : AsymmetricSignatureFormatter
	{
		private GostAsymmetricAlgorithm _key;

		public Gost_R3410_SignatureFormatter(AsymmetricAlgorithm key)
		{
			SetKey(key);
		}

		public override void SetKey(AsymmetricAlgorithm key)
		{
			_key = (GostAsymmetricAlgorithm)key;
		}

		/// <summary>
		/// Алгоритм хэширования определяется ключом
		/// </summary>
		public override void SetHashAlgorithm(string strName)
		{
		}

		public override byte[] CreateSignature(byte[] rgbHash)
		{
			return _key.CreateSignature(rgbHash);
		}
	}

	/// <summary>
	/// Проверка подписи ГОСТ Р 34.10
	/// </summary>
	public sealed class Gost_R3410_SignatureDeformatter : AsymmetricSignatureDeformatter
	{
		private GostAsymmetricAlgorithm _key;

		public Gost_R3410_SignatureDeformatter(AsymmetricAlgorithm key)
		{
			SetKey(key);
		}

		public override void SetKey(AsymmetricAlgorithm key)
		{
			_key = (GostAsymmetricAlgorithm)key;
		}

		/// <summary>
		/// Алгоритм хэширования определяется ключом
		/// </summary>
		public override void SetHashAlgorithm(string strName)
		{
		}

		public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
		{
			return _key.VerifySignature(rgbHash, rgbSignature);
		}
	}
}
