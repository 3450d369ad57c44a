// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace GostCryptography.Base
{
	/// <summary>
	/// Открытый или закрытый ключ ГОСТ Р 34.10-2001 или ГОСТ Р 34.10-2012
	/// </summary>
	public class GostAsymmetricAlgorithm : AsymmetricAlgorithm
	{
		internal GostAsymmetricAlgorithm(GostKeyKind kind, ECPublicKeyParameters publicKey, ECPrivateKeyParameters privateKey)
		{
			Kind = kind;
			PublicKey = publicKey;
			PrivateKey = privateKey;
			KeySizeValue = ((ECKeyParameters)publicKey ?? privateKey).Parameters.N.BitLength;
		}

		internal GostKeyKind Kind { get; }

		internal ECPublicKeyParameters PublicKey { get; }

		internal ECPrivateKeyParameters PrivateKey { get; }

		/// <summary>
		/// Идентификатор алгоритма транспорта ключа
		/// </summary>
		public override string KeyExchangeAlgorithm
		{
			get { return Kind.KeyExchangeAlgorithm; }
		}

		/// <summary>
		/// Идентификатор алгоритма подписи xml
		/// </summary>
		public override string SignatureAlgorithm
		{
			get { return Kind.SignatureAlgorithm; }
		}

		/// <summary>
		/// Метод создает алгоритм хэширования, соответствующий ключу
		/// </summary>
		public GostHashAlgorithm CreateHashAlgorithm()
		{
			return Kind.CreateHash();
		}

		/// <summary>
		/// Метод подписывает хэш закрытым ключом; подпись - s и r в порядке big-endian
		/// </summary>
		internal byte[] CreateSignature(byte[] hash)
		{
			if (PrivateKey == null)
				throw new CryptographicException("Закрытый ключ отсутствует.");
			ECGost3410Signer signer = new ECGost3410Signer();
			signer.Init(true, new ParametersWithRandom(PrivateKey, new SecureRandom()));
			BigInteger[] signature = signer.GenerateSignature(hash);
			int size = (KeySizeValue + 7) / 8;
			return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(size, signature[1]),
				BigIntegers.AsUnsignedByteArray(size, signature[0]));
		}

		/// <summary>
		/// Метод проверяет подпись хэша открытым ключом
		/// </summary>
		internal bool VerifySignature(byte[] hash, byte[] signature)
		{
			int size = (KeySizeValue + 7) / 8;
			if (PublicKey == null || signature.Length != 2 * size)
				return false;
			ECGost3410Signer signer = new ECGost3410Signer();
			signer.Init(false, PublicKey);
			return signer.VerifySignature(hash, new BigInteger(1, signature, size, size), new BigInteger(1, signature, 0, size));
		}
	}
}
