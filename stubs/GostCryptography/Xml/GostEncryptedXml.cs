// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Config;
using GostCryptography.Gost_28147_89;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GostCryptography.Xml
{
	/// <summary>
	/// Шифрование xml-документов алгоритмом ГОСТ 28147-89 и транспорт ключа ГОСТ Р 34.10 (RFC 4357)
	/// </summary>
	public class GostEncryptedXml : EncryptedXml
	{
		/// <summary>
		/// OID узлов замены id-Gost28147-89-CryptoPro-A-ParamSet
		/// </summary>
		private static readonly DerObjectIdentifier EncryptionParamSet = new DerObjectIdentifier("1.2.643.2.2.31.1");

		/// <param name="providerType">Тип криптопровайдера (стенд-ин их не различает)</param>
		public GostEncryptedXml(ProviderType providerType)
		{
		}

		/// <param name="providerType">Тип криптопровайдера (стенд-ин их не различает)</param>
		/// <param name="document">Xml-документ с зашифрованными данными</param>
		public GostEncryptedXml(ProviderType providerType, XmlDocument document)
			: base(document)
		{
		}

		/// <summary>
		/// Метод возвращает вектор инициализации: для ГОСТ 28147-89 - первые 8 байт шифротекста
		/// </summary>
		public override byte[] GetDecryptionIV(EncryptedData encryptedData, string symmetricAlgorithmUri)
		{
			string algorithm = symmetricAlgorithmUri ?? encryptedData?.EncryptionMethod?.KeyAlgorithm;
			if (algorithm != Gost_28147_89_SymmetricAlgorithm.AlgorithmUrl)
				return base.GetDecryptionIV(encryptedData, symmetricAlgorithmUri);
			byte[] iv = new byte[8];
			Buffer.BlockCopy(encryptedData.CipherData.CipherValue, 0, iv, 0, iv.Length);
			return iv;
		}

		/// <summary>
		/// Метод шифрует сессионный ключ для получателя: эфемерный ключ, согласование VKO с UKM,
		/// ключевой экспорт ГОСТ 28147-89 с имитовставкой; результат - DER GostR3410-KeyTransport
		/// </summary>
		/// <param name="sessionKey">Сессионный ключ ГОСТ 28147-89</param>
		/// <param name="publicKey">Открытый ключ получателя</param>
		public static byte[] EncryptKey(SymmetricAlgorithm sessionKey, GostAsymmetricAlgorithm publicKey)
		{
			AsymmetricCipherKeyPair ephemeral = GostKeyContainer.GenerateKeyPair(publicKey.PublicKey.Parameters);
			byte[] ukm = RandomNumberGenerator.GetBytes(8);
			byte[] keyEncryptionKey = Agree(publicKey.Kind, ephemeral.Private, publicKey.PublicKey, ukm);
			byte[] key = sessionKey.Key;

			DerSequence encryptedKey = new DerSequence(
				new DerOctetString(Wrap(true, keyEncryptionKey, key)),
				new DerOctetString(Mac(keyEncryptionKey, ukm, key)));
			DerSequence transportParameters = new DerSequence(EncryptionParamSet,
				new DerTaggedObject(false, 0, SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(ephemeral.Public)),
				new DerOctetString(ukm));
			return new DerSequence(encryptedKey, new DerTaggedObject(false, 0, transportParameters)).GetEncoded();
		}

		/// <summary>
		/// Метод расшифровывает сессионный ключ закрытым ключом получателя
		/// </summary>
		/// <param name="sessionKey">DER GostR3410-KeyTransport</param>
		/// <param name="privateKey">Закрытый ключ получателя</param>
		/// <exception cref="CryptographicException">Имитовставка не совпала (чужой ключ или искаженные данные)</exception>
		public static SymmetricAlgorithm DecryptKey(byte[] sessionKey, GostAsymmetricAlgorithm privateKey)
		{
			Asn1Sequence transport = Asn1Sequence.GetInstance(sessionKey);
			Asn1Sequence encryptedKey = Asn1Sequence.GetInstance(transport[0]);
			Asn1Sequence transportParameters = Asn1Sequence.GetInstance((Asn1TaggedObject)transport[1], false);
			ECPublicKeyParameters ephemeral = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(
				SubjectPublicKeyInfo.GetInstance((Asn1TaggedObject)transportParameters[1], false));
			byte[] ukm = Asn1OctetString.GetInstance(transportParameters[2]).GetOctets();
			byte[] keyEncryptionKey = Agree(privateKey.Kind, privateKey.PrivateKey, ephemeral, ukm);

			byte[] key = Wrap(false, keyEncryptionKey, Asn1OctetString.GetInstance(encryptedKey[0]).GetOctets());
			byte[] mac = Asn1OctetString.GetInstance(encryptedKey[encryptedKey.Count - 1]).GetOctets();
			if (!CryptographicOperations.FixedTimeEquals(Mac(keyEncryptionKey, ukm, key), mac))
				throw new CryptographicException("Не удалось расшифровать сессионный ключ: имитовставка не совпадает.");
			return new Gost_28147_89_SymmetricAlgorithm(GostCryptoConfig.ProviderType) { Key = key };
		}

		/// <summary>
		/// Ключ шифрования ключа по алгоритму VKO
		/// </summary>
		private static byte[] Agree(GostKeyKind kind, AsymmetricKeyParameter privateKey, ECPublicKeyParameters publicKey, byte[] ukm)
		{
			ECVkoAgreement agreement = new ECVkoAgreement(kind.CreateAgreementDigest());
			agreement.Init(new ParametersWithUkm(privateKey, ukm));
			byte[] result = new byte[agreement.AgreementSize];
			agreement.CalculateAgreement(publicKey, result, 0);
			return result;
		}

		/// <summary>
		/// Шифрование (расшифрование) ключа в режиме простой замены ГОСТ 28147-89
		/// </summary>
		private static byte[] Wrap(bool forEncryption, byte[] keyEncryptionKey, byte[] key)
		{
			Gost28147Engine engine = new Gost28147Engine();
			engine.Init(forEncryption, new ParametersWithSBox(new KeyParameter(keyEncryptionKey), Gost_28147_89_SymmetricAlgorithm.SBox));
			byte[] result = new byte[key.Length];
			for (int offset = 0; offset < key.Length; offset += 8)
			{
				engine.ProcessBlock(key, offset, result, offset);
			}
			return result;
		}

		/// <summary>
		/// Имитовставка ГОСТ 28147-89 (4 байта) ключа с UKM в качестве вектора инициализации;
		/// вектор складывается с первым блоком, как это делает режим имитовставки
		/// </summary>
		private static byte[] Mac(byte[] keyEncryptionKey, byte[] ukm, byte[] key)
		{
			byte[] data = (byte[])key.Clone();
			for (int i = 0; i < ukm.Length; i++)
			{
				data[i] ^= ukm[i];
			}
			Gost28147Mac mac = new Gost28147Mac();
			mac.Init(new ParametersWithSBox(new KeyParameter(keyEncryptionKey), Gost_28147_89_SymmetricAlgorithm.SBox));
			mac.BlockUpdate(data, 0, data.Length);
			byte[] result = new byte[mac.GetMacSize()];
			mac.DoFinal(result, 0);
			return result;
		}
	}
}
