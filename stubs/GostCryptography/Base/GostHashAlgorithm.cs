// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;

namespace GostCryptography.Base
{
	/// <summary>
	/// Базовый класс алгоритмов хэширования ГОСТ Р 34.11
	/// </summary>
	public abstract class GostHashAlgorithm : HashAlgorithm
	{
		private readonly IDigest _digest;

		protected GostHashAlgorithm(string algorithmName, IDigest digest)
		{
			AlgorithmName = algorithmName;
			_digest = digest;
			HashSizeValue = digest.GetDigestSize() * 8;
		}

		/// <summary>
		/// Идентификатор алгоритма хэширования для атрибута DigestMethod
		/// </summary>
		public string AlgorithmName { get; }

		public override void Initialize()
		{
			_digest.Reset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			_digest.BlockUpdate(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			byte[] hash = new byte[_digest.GetDigestSize()];
			_digest.DoFinal(hash, 0);
			return hash;
		}
	}

	/// <summary>
	/// ГОСТ Р 34.11-94 с параметрами CryptoPro ("D-A")
	/// </summary>
	public sealed class Gost_R3411_94_HashAlgorithm : GostHashAlgorithm
	{
		public Gost_R3411_94_HashAlgorithm()
			: base(GostKeyKind.UrlPrefix + "gostr3411", new Gost3411Digest(Gost28147Engine.GetSBox("D-A")))
		{
		}
	}

	/// <summary>
	/// ГОСТ Р 34.11-2012, 256 бит
	/// </summary>
	public sealed class Gost_R3411_2012_256_HashAlgorithm : GostHashAlgorithm
	{
		public Gost_R3411_2012_256_HashAlgorithm()
			: base(GostKeyKind.UrlPrefix + "gostr34112012-256", new Gost3411_2012_256Digest())
		{
		}
	}

	/// <summary>
	/// ГОСТ Р 34.11-2012, 512 бит
	/// </summary>
	public sealed class Gost_R3411_2012_512_HashAlgorithm : GostHashAlgorithm
	{
		public Gost_R3411_2012_512_HashAlgorithm()
			: base(GostKeyKind.UrlPrefix + "gostr34112012-512", new Gost3411_2012_512Digest())
		{
		}
	}
}
