// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Gost_R3410;

namespace GostCryptography.Xml
{
	/// <summary>
	/// Метод поиска элемента по значению Id
	/// </summary>
	public delegate XmlElement GetIdElementDelegate(XmlDocument document, string idValue);

	/// <summary>
	/// Подпись xml-документов ключами ГОСТ Р 34.10
	/// </summary>
	public class GostSignedXml : SignedXml
	{
		static GostSignedXml()
		{
			Gost_R3410_Algorithms.Register();
		}

		public GostSignedXml(XmlDocument document)
			: base(document)
		{
		}

		/// <summary>
		/// Метод поиска элемента по Id; если не задан, используется поиск SignedXml
		/// </summary>
		public GetIdElementDelegate GetIdElementHandler { get; set; }

		/// <summary>
		/// Метод задает ключ подписи (закрытый ключ сертификата) и алгоритм подписи
		/// </summary>
		/// <param name="certificate">Сертификат подписи</param>
		public void SetSigningCertificate(X509Certificate2 certificate)
		{
			GostAsymmetricAlgorithm key = (GostAsymmetricAlgorithm)certificate.GetPrivateKeyAlgorithm();
			SigningKey = key;
			SignedInfo.SignatureMethod = key.SignatureAlgorithm;
		}

		public override XmlElement GetIdElement(XmlDocument document, string idValue)
		{
			return GetIdElementHandler != null ? GetIdElementHandler(document, idValue) : base.GetIdElement(document, idValue);
		}

		/// <summary>
		/// Метод проверяет подпись открытым ключом сертификата ГОСТ из KeyInfo
		/// </summary>
		/// <returns><c>true</c>, если подпись верна</returns>
		public new bool CheckSignature()
		{
			X509Certificate2 certificate = KeyInfo.OfType<KeyInfoX509Data>()
				.SelectMany(data => data.Certificates.OfType<X509Certificate2>())
				.FirstOrDefault(item => item.IsGost());
			if (certificate == null)
				return false;
			using (AsymmetricAlgorithm key = certificate.GetPublicKeyAlgorithm())
			{
				return CheckSignature(key);
			}
		}
	}
}
