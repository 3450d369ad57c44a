// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Security.Cryptography;
using GostCryptography.Base;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace GostCryptography.Gost_28147_89
{
	/// <summary>
	/// Симметричный алгоритм ГОСТ 28147-89 (ключ 256 бит, блок и вектор инициализации 64 бита, узлы замены "E-A")
	/// </summary>
	public sealed class Gost_28147_89_SymmetricAlgorithm : SymmetricAlgorithm
	{
		/// <summary>
		/// Узлы замены CryptoPro-A (id-Gost28147-89-CryptoPro-A-ParamSet)
		/// </summary>
		internal static readonly byte[] SBox = Gost28147Engine.GetSBox("E-A");

		internal const string AlgorithmUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

		/// <param name="providerType">Тип криптопровайдера (стенд-ин их не различает)</param>
		public Gost_28147_89_SymmetricAlgorithm(ProviderType providerType)
		{
			LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
			LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 256;
		}

		/// <summary>
		/// Идентификатор алгоритма для атрибута EncryptionMethod
		/// </summary>
		public string AlgorithmName
		{
			get { return AlgorithmUrl; }
		}

		public override void GenerateKey()
		{
			KeyValue = RandomNumberGenerator.GetBytes(32);
		}

		public override void GenerateIV()
		{
			IVValue = RandomNumberGenerator.GetBytes(8);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CryptoTransform(CreateCipher(true, rgbKey, rgbIV));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CryptoTransform(CreateCipher(false, rgbKey, rgbIV));
		}

		private IBufferedCipher CreateCipher(bool forEncryption, byte[] key, byte[] iv)
		{
			ICipherParameters parameters = new ParametersWithSBox(new KeyParameter(key), SBox);
			IBlockCipherMode cipher;
			switch (Mode)
			{
				case CipherMode.CBC:
					cipher = new CbcBlockCipher(new Gost28147Engine());
					parameters = new ParametersWithIV(parameters, iv);
					break;
				case CipherMode.ECB:
					cipher = new EcbBlockCipher(new Gost28147Engine());
					break;
				default:
					// Only CBC and ECB are built here, so CFB or OFB throws in this stub, unlike
					// the library, which also accepts those modes.
					throw new CryptographicException("Режим шифрования " + Mode + " не поддерживается.");
			}

			IBufferedCipher result;
			switch (Padding)
			{
				case PaddingMode.None:
					result = new BufferedBlockCipher(cipher);
					break;
				case PaddingMode.PKCS7:
					result = new PaddedBufferedBlockCipher(cipher, new Pkcs7Padding());
					break;
				case PaddingMode.ISO10126:
					result = new PaddedBufferedBlockCipher(cipher, new ISO10126d2Padding());
					break;
				case PaddingMode.ANSIX923:
					result = new PaddedBufferedBlockCipher(cipher, new X923Padding());
					break;
				default:
					result = new PaddedBufferedBlockCipher(cipher, new ZeroBytePadding());
					break;
			}
			result.Init(forEncryption, parameters);
			return result;
		}

		/// <summary>
		/// Преобразование шифрования или расшифрования блоками по 8 байт
		/// </summary>
		private sealed class CryptoTransform : ICryptoTransform
		{
			private readonly IBufferedCipher _cipher;

			public CryptoTransform(IBufferedCipher cipher)
			{
				_cipher = cipher;
			}

			public int InputBlockSize
			{
				get { return 8; }
			}

			public int OutputBlockSize
			{
				get { return 8; }
			}

			public bool CanTransformMultipleBlocks
			{
				get { return true; }
			}

			public bool CanReuseTransform
			{
				get { return false; }
			}

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				return _cipher.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return _cipher.DoFinal(inputBuffer, inputOffset, inputCount);
			}

			public void Dispose()
			{
			}
		}
	}
}
