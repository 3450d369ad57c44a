using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GostCryptography.Base;
using GostCryptography.Config;
using GostCryptography.Gost_28147_89;
using GostCryptography.Gost_R3410;
using GostCryptography.Xml;

namespace GostCryptography
{
	/// <summary>
	/// Класс предоставляет методы для работы с xml-документами, подписанными 
	/// алгоритмами ГОСТ Р 34.11-94 и ГОСТ Р 34.11-2012
	/// </summary>
	public static class XmlGOSTCryptoUtils
	{
		#region Constants

		public const string CryptoPro = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
		public const string CryptoPro_2012_512 = "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider";
		public const string CryptoPro_2012_1024 = "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider";
		public const string VipNet = "Infotecs Cryptographic Service Provider";
		public const string VipNet_2012_512 = "Infotecs GOST 2012/512 Cryptographic Service Provider";
		public const string VipNet_2012_1024 = "Infotecs GOST 2012/1024 Cryptographic Service Provider";

		#endregion Constants

		#region Private methods

		/// <summary>
		/// Метод возвращает значение для атрибута DigestMethod на основании сертификата
		/// </summary>
		/// <param name="certificate">Сертификат подписи</param>
		/// <returns>Строковое значение для атрибута DigestMethod</returns>
		[SecuritySafeCritical]
		private static string GetDigestMethod(X509Certificate2 certificate)
		{
			// The digest URI comes from the hash algorithm paired with the certificate's own key,
			// so a GOST R 34.10-2001 key and a 2012 key each get a matching DigestMethod. Both the
			// key and the hash object are disposed once the name is read.
			using (GostAsymmetricAlgorithm key = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
			using (GostHashAlgorithm hash = key.CreateHashAlgorithm())
			{
				return hash.AlgorithmName;
			}
		}

		/// <summary>
		/// Метод возвращает сертификат
		/// </summary>
		/// <param name="serialNumber">Серийный номер сертификата 
		/// (строку можно передавать и с пробелами)</param>
		/// <param name="message">Сообщение об ошибке</param>
		/// <param name="storeName">Имя хранилища, откуда будет считываться сертификат</param>
		/// <param name="storeLocation">Локализация хранилища, 
		/// откуда будет считываться сертификат</param>
		/// <returns>Экземпляр класса X509Certificate2 или 
		/// <c>null</c>, если такой сертификат не найден</returns>
		[SecuritySafeCritical]
		private static X509Certificate2 GetCertificate(string serialNumber, out string message,
			StoreName storeName = StoreName.My,
			StoreLocation storeLocation = StoreLocation.CurrentUser, 
			Predicate<X509Certificate2> filter = null)
		{
			message = string.Empty;
			// Matching is exact, case-sensitive string equality against
			// X509Certificate2.SerialNumber, so the argument must already be in that property's
			// format. Only certificates that have a private key and pass the filter are compared.
			X509Certificate2 certificate = FindGostCertificates(storeName, storeLocation, filter)
				.FirstOrDefault(item => item.SerialNumber == serialNumber);

			if (certificate != null)
				return certificate;
			message = "Сертификат с серийным номером " + serialNumber + " не найден.";
			return null;
		}

		/// <summary>
		/// Метод оборачивает элемент в контейнер SignedDocument/SignedContent
		/// </summary>
		/// <param name="document">Xml-документ</param>
		/// <param name="id">Значение аттрибута Id</param>
		/// <returns>Xml-документ</returns>
		private static XmlDocument WrapDocument(XmlDocument document, string id)
		{
			// создаем контейнер xml-документа
			XDocument wrapper = new XDocument(
				new XElement("SignedDocument",
					new XElement("SignedContent",
						new XAttribute("Id", id),
						document.DocumentElement.ToXElement()))); // из XmlDocument в XElement

			// если в документе есть декларация, переносим ее в контейнер
			XmlDeclaration xmlDeclaration = document.ChildNodes.OfType<XmlDeclaration>().FirstOrDefault();
			// The XDocument is built from the root element alone, so without this step the source
			// declaration would be lost.
			if (xmlDeclaration != null)
				wrapper.Declaration = new XDeclaration(xmlDeclaration.Version,
					xmlDeclaration.Encoding,
					xmlDeclaration.Standalone);

			// The result is a new document. The input document is left as it was.
			return wrapper.ToXmlDocument(); // из XElement в XmlDocument
		}

		/// <summary>
		/// Метод шифрует сообщение для передачи по sig/secret каналам
		/// </summary>
		/// <param name="document">xml-документ</param>
		/// <param name="publicKey">Ключ публичный для шифрования ключа для шифрования данных</param>
		/// <param name="providerType">Тип провайдера</param>
		/// <param name="x509Data">Данные ключа отправителя</param>
		/// <param name="fss">Тип запроса на зарашение данных FSS=true, IBA=false</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <returns>Зашифрованый документ или <c>null</c>, если произошла ошибка</returns>
		[SecuritySafeCritical]
		private static XmlDocument EncryptSoapRequest(XmlDocument document,
			GostAsymmetricAlgorithm publicKey, ProviderType providerType,
			KeyInfoX509Data x509Data, bool fss, out Exception exception)
		{
			exception = null;
			try
			{
				// Errors anywhere in this block end up in the out exception and the method returns
				// null. Nothing is thrown to the caller.
				GostEncryptedXml encryptedXml = new GostEncryptedXml(providerType);
				XmlNamespaceManager manager = new XmlNamespaceManager(document.NameTable);
				// The manager is also used for the Body XPath below, so the prefix picked here
				// must be bound in it.
				string soapPrefix = manager.LookupPrefix("http://schemas.xmlsoap.org/soap/envelope/");
				if (soapPrefix == null)
				{
					manager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
					soapPrefix = "soapenv";
				}
				XmlElement documentWrapper = document.DocumentElement;
				// The envelope is rebuilt from scratch. Any Header or Body content in the input
				// document is not copied into it.
				string envelopeXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r" +
										"<" + soapPrefix + ":Envelope xmlns:" +
										soapPrefix + "=\"http://schemas.xmlsoap.org/soap/envelope/\">\r" +
										"\t<" + soapPrefix + ":Header/>\r" +
										"\t<" + soapPrefix + ":Body>\r" +
										"\t</" + soapPrefix + ":Body>\r" +
										"\t</" + soapPrefix + ":Envelope>";
				XmlDocument resultDocument = new XmlDocument();
				resultDocument.LoadXml(envelopeXml);
				// A fresh session key is generated for each call. It encrypts the data and is then
				// itself encrypted with the recipient's public key.
				using (Gost_28147_89_SymmetricAlgorithm sessionKey = new Gost_28147_89_SymmetricAlgorithm(providerType))
				{
					// шифруем данные
					byte[] cipherBytes = encryptedXml.EncryptData(documentWrapper, sessionKey, false);

					// шифруем ключ для шифрования данных
					byte[] encryptedSessionKey = GostEncryptedXml.EncryptKey(sessionKey, publicKey);

					// Создаем EncryptedData
					var encryptedData = new EncryptedData
					{
						Type = "http://www.w3.org/2001/04/xmlenc#Content",
						EncryptionMethod = new EncryptionMethod(sessionKey.AlgorithmName),
						CipherData = { CipherValue = cipherBytes },
						KeyInfo = new KeyInfo()
					};

					// Создаем EncryptedKey
					var encryptedKey = new EncryptedKey
					{
						CipherData = new CipherData(encryptedSessionKey),
					};
					
					// For fss the key transport URI is a fixed value. Otherwise it is whatever the
					// public key reports as its key exchange algorithm.
					string algorithm = fss ? "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" : publicKey.KeyExchangeAlgorithm;
					encryptedKey.EncryptionMethod = new EncryptionMethod(algorithm);
					encryptedKey.KeyInfo.AddClause(x509Data);
					encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));

					// Заменяем элемент его схемой с зашифрованными данными
					GostEncryptedXml.ReplaceElement(documentWrapper, encryptedData, false);
					
					// ReplaceElement has swapped the input's root element for EncryptedData, so
					// DocumentElement is now the EncryptedData element. The caller's document is
					// changed by this call. If Body is not found, the envelope is returned empty.
					XmlElement body = resultDocument.SelectSingleNode("//" + soapPrefix + ":Body", manager) as XmlElement;
					if (body != null)
						body.InnerXml = document.DocumentElement.OuterXml;

					return resultDocument;
				}
			}
			catch (Exception ex)
			{
				exception = ex;
			}
			return null;
		}

		/// <summary>
		/// This writes process-wide static configuration, so it affects every later GOST operation
		/// in the process, not only the current call.
		/// </summary>
		private static void SetCryptoPro()
		{
			GostCryptoConfig.ProviderType = ProviderType.CryptoPro;
			GostCryptoConfig.ProviderType_2012_512 = ProviderType.CryptoPro_2012_512;
			GostCryptoConfig.ProviderType_2012_1024 = ProviderType.CryptoPro_2012_512;
		}

		/// <summary>
		/// This writes process-wide static configuration, like SetCryptoPro.
		/// </summary>
		private static void SetVipNet()
		{
			GostCryptoConfig.ProviderType = ProviderType.VipNet;
			GostCryptoConfig.ProviderType_2012_512 = ProviderType.VipNet_2012_512;
			GostCryptoConfig.ProviderType_2012_1024 = ProviderType.VipNet_2012_1024;
		}

		/// <summary>
		/// Id resolver for SignedXml. It looks up elements by wsu:Id, which sits in the WS-Security
		/// utility namespace rather than on a plain Id attribute.
		/// </summary>
		private static XmlElement SOAPGetIdElement(XmlDocument document, string idValue)
		{
			XmlNamespaceManager manager = new XmlNamespaceManager(document.NameTable);
			manager.AddNamespace("wsu",
				"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
			// idValue is inserted into the XPath text as is, so a value containing a double quote
			// changes the expression.
			return document.SelectSingleNode("//*[@wsu:Id=\"" + idValue + "\"]", manager) as XmlElement;
		}

		/// <summary>
		/// Приводит серийный номер в формат подходящий для сертификатных хранилищ
		/// </summary>
		/// <param name="serialNumber">Серийный номер сертификата</param>
		/// <param name="fromCryptoApiFormat">true - преобразовываем из формата без пробелов, false - обратно</param>
		/// <returns>Форматированный серийный номер</returns>
		private static string FormatCertificateSerialNumber(string serialNumber, bool fromCryptoApiFormat)
		{
			// When the flag is false, only spaces are removed. For example "01 0a ff" becomes
			// "010aff".
			if (!fromCryptoApiFormat)
				// удаляем пробелы
				return serialNumber.Replace(" ", string.Empty);

			// When the flag is true, the space-separated groups are reversed and joined. For
			// example "01 0a ff" becomes "ff0a01". Input without spaces is a single group and
			// comes back unchanged.
			string[] serialNumberParts = serialNumber.Split(' ');
			List<string> serialNumberPartsList = new List<string>();
			for (int i = serialNumberParts.Length - 1; i >= 0; i--)
			{
				serialNumberPartsList.Add(serialNumberParts[i]);
			}
			return string.Join("", serialNumberPartsList);
		}

		/// <summary>
		/// Метод расшифровывает документ c зашифрованными данными
		/// Не выполняет проверку аттрибутов SessionKeyEncAlg ("http://www.w3.org/2001/10/xml-exc-c14n#")
		/// и SessionKeyEncAlg (для RSA "http://www.w3.org/2001/04/xmlenc#rsa-1_5",
		/// для ГОСТ "http://www.w3.org/2001/04/xmlenc#kt_gost2001_`сс_гост2001"),
		/// выполняются требования только спецификации XML Encryption Syntax and Processing
		/// (данная реализация используется для шифрования/расшифрования документов при 
		/// запросах к сервисам ФСС)
		/// </summary>
		/// <param name="document">Документ для расшифрования</param>
		/// <param name="privateKey">Ключ приватный для расшифрования ключа для расшифрования данных</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <returns>Расшифрованный документ или <c>null</c>, если произошла ошибка</returns>
		[SecuritySafeCritical]
		private static XmlDocument DecryptSoapRequest(XmlDocument document, GostAsymmetricAlgorithm privateKey,
			out Exception exception)
		{
			exception = null;
			// XmlResolver is null so that loading the decrypted body does not fetch external
			// resources.
			XmlDocument result = new XmlDocument { XmlResolver = null };
			try
			{
				// The provider type is fixed here, whatever provider the key came from.
				GostEncryptedXml encryptedXml = new GostEncryptedXml(ProviderType.CryptoPro_2012_512, document);
				EncryptedData encryptedData = new EncryptedData();
				// Decryption edits the input document in place: EncryptedData is replaced by the
				// plaintext before Body is read.
				XmlElement encryptedDataElement = document.DocumentElement.SelectNodeByPath("/Body/EncryptedData") as XmlElement;
				if (encryptedDataElement != null)
				{
					encryptedData.LoadXml(encryptedDataElement); // загружаем зашифроанные данные

					// создаем экземпляр класса, который будет использоваться для расшифровывания ключа из файла
					XmlElement sessionKeyElement =
						encryptedData.KeyInfo.GetXml().SelectNodeByPath("/EncryptedKey/CipherData/CipherValue") as
							XmlElement;
					if (sessionKeyElement != null)
					{
						// If there is no CipherValue, nothing is decrypted, but the first child of
						// Body is still copied into the result.
						SymmetricAlgorithm symmetricKey = GostEncryptedXml.DecryptKey(Convert.FromBase64String(sessionKeyElement.InnerText),
							privateKey);
						byte[] decryptedBytes = encryptedXml.DecryptData(encryptedData, symmetricKey);
						encryptedXml.ReplaceData(encryptedDataElement, decryptedBytes);
					}
					// Only the first child node of Body goes into the result. If Body is missing,
					// the returned document is empty, not null.
					XmlElement body = document.DocumentElement.SelectNodeByPath("Body") as XmlElement;
					if (body != null)  
						result.LoadXml(body.FirstChild.OuterXml);
				}
				else
					throw new XmlException("Элемент EncryptedData отсутствует.");
			}
			catch (Exception ex)
			{
				exception = ex;
				result = null;
			}
			return result;
		}

		#endregion Private methods

		#region Public methods

		/// <summary>
		/// Метод выполняет поиск сертификатов, имеющих алгоритм ГОСТ Р 34.11-94 или ГОСТ Р 34.11-2012
		/// </summary>
		/// <param name="storeName">Имя хранилища, откуда будут считываться сертификаты</param>
		/// <param name="storeLocation">Локализация хранилища, 
		/// откуда будут считываться сертификаты</param>
		/// <param name="filter">Предикат фильтра, используемый для выбора подходящих сертификатов</param>
		/// <returns>Коллекция сертификатов</returns>
		[SecuritySafeCritical]
		public static IEnumerable<X509Certificate2> FindGostCertificates(
			StoreName storeName = StoreName.My,
			StoreLocation storeLocation = StoreLocation.CurrentUser, Predicate<X509Certificate2> filter = null)
		{
			// The results are gathered into a list so the store can be closed before the caller
			// enumerates them.
			List<X509Certificate2> list = new List<X509Certificate2>();
			X509Store store = new X509Store(storeName, storeLocation);
			// OpenExistingOnly makes Open throw if the store does not exist, instead of creating
			// it.
			store.Open(OpenFlags.OpenExistingOnly);
			try
			{
				foreach (X509Certificate2 certificate in store.Certificates)
				{
					// Only certificates with an accessible private key count, so this finds
					// signing certificates, not peers' public ones.
					if (certificate.HasPrivateKey && certificate.IsGost())
						if (filter == null || filter(certificate))
							list.Add(certificate);
				}
			}
			finally { store.Close(); }

			return list;
		}

		/// <summary>
		/// Метод выполняет проверку подписи xml-документа
		/// </summary>
		/// <param name="document">Xml-документ</param>
		/// <param name="certificate">Сертификат подписи</param>
		/// <param name="result">Информация о том, верна ли подпись под документом</param>
		/// <param name="exception">Исключение, возникшее при выполнении проверки подписи</param>
		/// <returns><c>true</c> - метод выполнен успешно, достоверность проверки подтверждается параметром <paramref name="result"/>,
		/// <c>false</c> - возникли ошибки во время проверки подписи или элемент или документ отсутствует</returns>
		[SecuritySafeCritical]
		public static bool VerifyXml(XmlDocument document, out X509Certificate2 certificate, out string result,
			out Exception exception)
		{
			const string source = "XmlGOSTCryptoUtils.VerifyXml(XmlDocument, out X509Certificate2, out string, out Exception)";

			certificate = null;
			result = null;
			exception = null;

			if (document == null)
			{
				exception = new ArgumentNullException("document",
					"Параметр XmlDocument document не может быть null.") { Source = source };
				return false;
			}

			if (document.DocumentElement == null)
			{
				exception = new NullReferenceException("В xml-документе отсутствует корневой узел.")
				{ Source = source };
				return false;
			}

			// SOAP messages are verified on a reparsed copy with whitespace not preserved, so the
			// caller's document is never modified.
			bool isSoap = document.DocumentElement.NamespaceURI == "http://schemas.xmlsoap.org/soap/envelope/";
			XmlDocument doc;
			if (isSoap)
			{
				doc = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
			}
			else
			{
				doc = document;
			}

			if (isSoap)
			{
				doc.LoadXml(document.OuterXml);
			}

			// Only the first ds:Signature in document order is verified. Any others are ignored.
			XmlNodeList nodeList = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (nodeList.Count == 0)
			{
				exception = new Exception("Подпись xml-документа отсутствует.") { Source = source };
				return false;
			}

			GostSignedXml signedXml = new GostSignedXml(doc);
			signedXml.LoadXml(nodeList[0] as XmlElement);

			try
			{
				// получаем сертификат
				if (isSoap)
				{
					// SOAP references point at wsu:Id, which SignedXml cannot resolve without this
					// handler. It must be set before GetIdElement and CheckSignature.
					signedXml.GetIdElementHandler = SOAPGetIdElement;
					XmlNodeList tokenReferences = signedXml.KeyInfo.GetXml().GetElementsByTagName("Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
					if (tokenReferences.Count == 0)
					{
						exception = new XmlException("Не удалось найти ссылку на сертификат.") { Source = source };
						return false;
					}
					// Only local references of the form "#id" are accepted. The certificate is
					// read from the element carrying that wsu:Id.
					string tokenUri = (tokenReferences[0] as XmlElement)?.GetAttribute("URI");
					if (string.IsNullOrWhiteSpace(tokenUri) || tokenUri[0] != '#')
					{
						exception = new XmlException("Не удалось найти ссылку на сертификат.") { Source = source };
						return false;
					}
					XmlElement tokenElement = signedXml.GetIdElement(doc, tokenUri.Substring(1));
					if (tokenElement == null)
					{
						exception = new XmlException("Элемент с Id=\"" + tokenUri.Substring(1) + "\" отсутствует.") { Source = source };
						return false;
					}
					else
					{
						// The token's text is taken as base64 of the DER certificate, the form
						// SignSOAP writes into BinarySecurityToken.
						certificate = new X509Certificate2(Convert.FromBase64String(tokenElement.InnerText));
					}
				}
				else
				{
					// The first X509Data clause and its first certificate are used. First() throws
					// when there is none, and the catch below turns that into a false return.
					certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0] as X509Certificate2;
				}

				// Only the first Reference is examined, and only for the result text.
				Reference reference = signedXml.SignedInfo.References[0] as Reference;
				if (reference == null)
				{
					exception = new Exception("Обязательный элемент <reference> отсутствует.") { Source = source };
					return false;
				}

				// An empty Uri (the whole document) is shown as "#", so Substring(1) yields an
				// empty Id in the message.
				string uri = reference.Uri == string.Empty ? "#" : reference.Uri;
				if (uri == null)
				{
					exception = new Exception("Аттрибут Uri элемента <reference> равен null.") { Source = source };
					return false;
				}

				// получаем метод для проверки подписи и проверяем
				AsymmetricAlgorithm key = certificate.GetPublicKeyAlgorithm();
				// SOAP checks against the key from the security token. Otherwise SignedXml takes
				// the key from KeyInfo itself.
				bool resultCheckSig = isSoap ? signedXml.CheckSignature(key) : signedXml.CheckSignature();
				if (resultCheckSig)
				{
					result = "Id=\"" + uri.Substring(1) + "\": Подпись подтверждена";
					return true;
				}

				result = "Id=\"" + uri.Substring(1) + "\": Подпись не действительна";
				// A true return means the check ran, not that it passed. The outcome is only in
				// result.
				return true;
			}
			catch (Exception ex)
			{
				exception = ex;
				return false;
			}
		}

		/// <summary>
		/// Метод подписывает xml-документ
		/// </summary>
		/// <param name="document">Xml-документ</param>
		/// <param name="certificate">Сертификат подписи</param>
		/// <param name="elementName">Имя подписываемого элемента</param>
		/// <param name="id">Значание аттрибута Id</param>
		/// <param name="exception">Исключение, возникшее при выполнении подпписи</param>
		/// <returns>Подписанный xml-документ или <c>null</c>, если возникла ошибка</returns>
		public static XmlDocument SignXml(XmlDocument document, X509Certificate2 certificate, out Exception exception,
			string elementName = null, string id = null)
		{
			const string source = "XmlGOSTCryptoUtils.SignXml(XmlDocument, X509Certificate2, out Exception, string, string, string)";

			exception = null;
			// elementName without id is rejected, because the element would receive an Id it could
			// not be referenced by.
			if (document == null || certificate == null || elementName != null && id == null)
			{
				string errorMessage = document == null ? "XmlDocument document" : string.Empty;
				errorMessage = (errorMessage == string.Empty && certificate == null) ? "X509Certificate2 certificate" : errorMessage;
				errorMessage = (errorMessage == string.Empty && elementName != null && id == null) ? typeof(string).Name + " id" : errorMessage;
				exception = new Exception("Параметр " + errorMessage + " равен null.") { Source = source };
				return null;
			}

			if (document.DocumentElement == null)
			{
				exception = new Exception("Корневой элемент xml-документа равен null.") { Source = source };
				return null;
			}

			// если задано имя подписываемого элемента, то проверяем, что элемент 
			// существует и добавляем атрибут Id
			string uri = string.Empty;
			if (elementName != null)
			{
				// Only the first element with this tag name in the whole tree is signed, and its
				// Id attribute is overwritten.
				var element = document.DocumentElement.GetElementsByTagName(elementName)[0] as XmlElement;
				if (element != null)
				{
					element.SetAttribute("Id", id);
					uri = "#" + id;
				}
				else
				{
					if (document.DocumentElement.GetElementsByTagName(elementName)[0] is XmlElement == false)
					{
						exception = new Exception("Подписываемый элемент <" + elementName + "> отсутствует.")
						{ Source = source };
						return null;
					}
				}
			}

			// The enveloped transform lets the signature sit inside the signed content without
			// being part of its own digest. The order of the transforms matters.
			List<Transform> transforms = new List<Transform>
			{
				new XmlDsigEnvelopedSignatureTransform(),
				new XmlDsigC14NTransform()
			};
			// An empty uri here means the whole document is referenced.
			XmlElement signatureElement = CalculateXmlSignature(document, certificate, uri, transforms,
				SignedXml.XmlDsigExcC14NTransformUrl, true);
			// The signature is appended as the last child of the root. It must stay inside the
			// root for the enveloped transform to cover it.
			document.DocumentElement?.AppendChild(document.ImportNode(signatureElement, true));

			return document;
		}

		/// <summary>
		/// Метод подписывает SOAP-сообщение, используя канал обмена информацией
		/// </summary>
		/// <param name="soapDocument">SOAP-сообщение)</param>
		/// <param name="certificate">Сертификат подписи</param>
		/// <param name="id">Id для ссылки</param>
		/// <param name="actor">actor</param>
		/// <param name="xPath">XPath выражение для выбора элемента по которому будет сформирована ссылка</param>
		/// <param name="exception">Исключение, возникшее при выполнении метода</param>
		/// <returns>SOAP-сообщение или <c>null</c>, если исключение не <c>null</c></returns>
		public static XmlDocument SignSOAP(XmlDocument soapDocument, X509Certificate2 certificate,
			string xPath, string id, string actor, out Exception exception)
		{
			const string source = "XmlGOSTCryptoUtils.SignSOAP(XmlDocument, X509Certificate2, ProviderType, string, string, string, out Exception)";
			exception = null;

			// получаем корневой элемент
			XmlElement soapRootElement = soapDocument.DocumentElement;
			if (soapRootElement == null)
			{
				exception = new NullReferenceException("Корневой элемент SOAP-сообщения отсутсвует.")
				{ Source = source };
				return null;
			}

			// Several prefixes map to the same namespace, so XPath in xPath may use any of them.
			// The "//soapenv:Header" lookup below matches by namespace, not by the document's own
			// prefix.
			XmlNamespaceManager manager = new XmlNamespaceManager(soapDocument.NameTable);
			manager.AddNamespace("S", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("Soap", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
			manager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
			manager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
			manager.AddNamespace("ns1", "http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl");
			manager.AddNamespace("eln", "http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl");
			manager.AddNamespace("ELN", "http://ru/ibs/fss/ln/ws/FileOperationsLn.wsdl");

			// формируем строку - xml-фрагмент для вставки в заголовок SOAP-сообщения (в ServiceHeader)
			string securityHeader = "<wsse:Security soapenv:actor=\"" + actor +
					"\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" +
					"\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/" +
					"\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd" +
					"\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig" +
					"#\"><ds:Signature><ds:KeyInfo><wsse:SecurityTokenReference><wsse:Reference URI=\"#" + actor +
					"\"/></wsse:SecurityTokenReference></ds:KeyInfo></ds:Signature><wsse:BinarySecurityToken" +
					" EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary" +
					"\" ValueType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3" +
					"\" wsu:Id=\"" + actor + "\"></wsse:BinarySecurityToken></wsse:Security>";

			// проверяем, если уже есть элементы с именем "wsse:Security"
			// это нужно для исправления ошибки когда 
			// в случае использования одного и тоже объекта XmlDocument это сообщение 
			// подписывается второй раз то все элементы SignedInfo и SignatureValue 
			// записываются в самое первое вхождение wsse:Security,
			// а не в последнее, как должно быть
			int numberOfWsseSecurityElements = soapRootElement.GetElementsByTagName("wsse:Security").Count;

			// получаем элемент Header
			var serviceHeaderElement = soapRootElement.SelectSingleNode("//soapenv:Header", manager) as XmlElement;
			// actor is used three times: as the Security actor, as the BinarySecurityToken wsu:Id
			// and as the KeyInfo reference URI, so all three stay consistent. The wsse:Security
			// count taken above ran before this insertion.
			if (serviceHeaderElement == null)
			{
				// если заголовка нет, создаем
				serviceHeaderElement = soapDocument.CreateElement("soapenv", "Header", "http://schemas.xmlsoap.org/soap/envelope/");
				serviceHeaderElement.InnerXml = securityHeader;
				soapRootElement.PrependChild(serviceHeaderElement);
			}
			else
			{
				// встраиваем фрагмент в заголовок SOAP-сообщения
				XmlDocumentFragment fragment = soapDocument.CreateDocumentFragment();
				fragment.InnerXml = securityHeader;
				serviceHeaderElement.AppendChild(fragment);
			}

			// добавляем атрибут для ссылки
			XmlAttribute xmlAttribute = soapDocument.CreateAttribute("wsu", "Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
			// The wsu:Id attribute goes onto the element chosen by xPath. It is what the "#" + id
			// reference resolves through SOAPGetIdElement.
			xmlAttribute.Value = id;

			// получаем элемент на который будет сформирована ссылка
			var elementWithId = soapRootElement.SelectSingleNode(xPath, manager) as XmlElement;
			// At this point the Security header has already been inserted, so a null return leaves
			// the document changed.
			if (elementWithId == null)
			{
				exception = new NullReferenceException("Элемент на подпись отсутсвует.") { Source = source };
				return null;
			}
			elementWithId.Attributes.Append(xmlAttribute);

			// Exclusive canonicalization is both the reference transform and the SignedInfo
			// canonicalization method.
			List<Transform> transforms = new List<Transform>
			{
				new XmlDsigExcC14NTransform() // exclusive canonicalization
			};
			XmlElement signatureElement;
			try
			{
				// KeyInfo is left out because the inserted template already carries a
				// SecurityTokenReference as KeyInfo.
				signatureElement = CalculateXmlSignature(soapDocument, certificate, "#" + id, transforms,
					SignedXml.XmlDsigExcC14NTransformUrl, false, SOAPGetIdElement);
			}
			catch (Exception ex)
			{
				exception = ex;
				return null;
			}

			// подписываем само сообщение и добавляем подпись
			soapDocument.GetElementsByTagName("ds:Signature")[numberOfWsseSecurityElements].PrependChild(soapDocument.ImportNode(
					signatureElement.GetElementsByTagName("SignatureValue")[0], true));
			// The index selects the block just inserted, assuming each earlier wsse:Security holds
			// one ds:Signature and one BinarySecurityToken. For example, with one existing block
			// the new one is at index 1. SignatureValue is prepended first, then SignedInfo, so
			// the order becomes SignedInfo, SignatureValue, KeyInfo, as XML-DSig requires.
			soapDocument.GetElementsByTagName("ds:Signature")[numberOfWsseSecurityElements].PrependChild(soapDocument.ImportNode(
					signatureElement.GetElementsByTagName("SignedInfo")[0], true));

			// кодируем сертификат и вставляем получившуюся строку в wsse:BinarySecurityToken
			soapDocument.GetElementsByTagName("wsse:BinarySecurityToken")[numberOfWsseSecurityElements].InnerText =
					Convert.ToBase64String(certificate.RawData);

			var docElement = soapDocument.DocumentElement;
			if (docElement == null)
			{
				exception = new NullReferenceException("Корневой элемент подписанного SOAP-сообщения отсутсвует.")
					{ Source = source };
				return null;
			}

			// Lookups above use qualified names, so they depend on the literal "wsse" and "ds"
			// prefixes written in the template.
			docElement.SetAttribute("xmlns:wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

			return soapDocument;
		}

		public static XmlElement CalculateXmlSignature(XmlDocument document, X509Certificate2 certificate,
			string uri, IEnumerable<Transform> transforms, string canonicalizationMethod, bool addKeyInfo = true, GetIdElementDelegate getIdElementDelegate = null)
		{
			const string source = "XmlGOSTCryptoUtils.CalculateXmlSignature(XmlDocument, X509Certificate2, string, IEnumerable<Transform>, string, bool, GetIdElementDelegate)";

			// The handler must be set before ComputeSignature, because reference resolution
			// happens during that call.
			GostSignedXml signedXml = new GostSignedXml(document);
			if (getIdElementDelegate != null)
			{
				signedXml.GetIdElementHandler = getIdElementDelegate;
			}
			signedXml.SetSigningCertificate(certificate);

			// A null or empty uri references the whole document. "#x" references the element whose
			// Id resolves to x.
			Reference reference = new Reference
			{
				Uri = uri,
				DigestMethod = GetDigestMethod(certificate)
			};

			// Transforms are applied in the order given.
			foreach (Transform transform in transforms)
			{
				reference.AddTransform(transform);
			}

			signedXml.AddReference(reference);

			// каноникизация исходного документа, обычно используют GostXmlDsigC14NTransform
			// но есть системы, которые используют Exclusive XML Canonicalization
			signedXml.SignedInfo.CanonicalizationMethod = canonicalizationMethod;

			// When addKeyInfo is false, the caller must supply the key reference some other way,
			// as SignSOAP does with its token.
			if (addKeyInfo)
			{
				signedXml.KeyInfo = new KeyInfo();
				signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
			}

			try
			{
				// рассчитываем подпись
				signedXml.ComputeSignature();
			}
			catch (Exception ex)
			{
				// Any signing failure is rethrown as an XmlException, with the original kept as
				// the inner exception.
				throw new XmlException("Не удалось подписать xml-документ.", ex) { Source = source };
			}

			return signedXml.GetXml();
		}

		/// <summary>
		/// Метод шифрует сообщение для передачи по sig/secret каналам
		/// </summary>
		/// <param name="document">xml-документ</param>
		/// <param name="certificate">Сертификат обычно отправителя для шифрования ключа для шифрования данных</param>
		/// <param name="senderCertificate">Сертификат сертификат отправителя для ключа для шифрования данных</param>
		/// <param name="providerType">Тип провайдера</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <param name="fss">Тип запроса на зарашение данных FSS=true, IBA=false</param>
		/// <returns>Зашифрованый документ или <c>null</c>, если произошла ошибка</returns>
		[SecuritySafeCritical]
		public static XmlDocument EncryptSoapRequest(XmlDocument document, X509Certificate2 certificate,
			X509Certificate2 senderCertificate, ProviderType providerType, out Exception exception, bool fss = false)
		{
			KeyInfoX509Data x509Data = new KeyInfoX509Data(senderCertificate);
			// The recipient's public key only wraps the session key. The sender certificate is
			// only written into KeyInfo and is not used for encryption.
			using (GostAsymmetricAlgorithm publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
			{
				return EncryptSoapRequest(document, publicKey, providerType, x509Data, fss, out exception);
			}
		}

		/// <summary>
		/// Метод устанавливает конфигурацию типа криптопровайдера
		/// </summary>
		/// <param name="providerName">Имя криптопровайдера</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <returns>Тип криптопровайдера или <c>0</c>, если такой криптопровайдер не найден</returns>
		public static ProviderType SetCryptoProviderType(string providerName, out Exception exception)
		{
			const string source = "XmlGOSTCryptoUtils.SetCryptoProviderType(string, out Exception)";
			exception = null;
			// 0 is the not-found value. Any value that matches none of the cases leaves it at 0.
			ProviderType providerType = 0;
			if (string.IsNullOrWhiteSpace(providerName))
			{
				exception = new ArgumentException("Аргумент не может принимать пустое значение или NULL.", "providerName") { Source = source };
			}
			else
			{
				// Names must match the constants exactly, including case. Each match also changes
				// the global provider configuration.
				switch (providerName)
				{
					case CryptoPro:
						providerType = ProviderType.CryptoPro;
						SetCryptoPro();
						break;
					case CryptoPro_2012_512:
						providerType = ProviderType.CryptoPro_2012_512;
						SetCryptoPro();
						break;
					case CryptoPro_2012_1024:
						providerType = ProviderType.CryptoPro_2012_1024;
						SetCryptoPro();
						break;
					case VipNet:
						providerType = ProviderType.VipNet;
						SetVipNet();
						break;
					case VipNet_2012_512:
						providerType = ProviderType.VipNet_2012_512;
						SetVipNet();
						break;
					case VipNet_2012_1024:
						providerType = ProviderType.VipNet_2012_1024;
						SetVipNet();
						break;
				}

				// An unknown name leaves the global configuration unchanged.
				if (providerType == 0)
				{
					exception = new Exception("Тип криптопровайдера '" + providerName + "' не найден.")
					{ Source = source };
				}
			}
			return providerType;
		}

		/// <summary>
		/// Метод возвращает сертификат
		/// </summary>
		/// <param name="serialNumber">Серийный номер сертификата</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <param name="public">признак запроса на поиск сертификата в открытых хранилищах или в закрытом</param>
		/// <param name="cryptoApiFormat">серийный номер в формате "Серийный номер сертификата" не требует форматирования, в формате "SerialNumberCryptoAPI" удаляем пробелы и инвертируем массив fa320017400021ea6f8c183ad400020017fa</param>
		/// <returns>Сертификат или <c>null</c>, если такой сертификат не найден</returns>
		public static X509Certificate2 GetCertificate(string serialNumber, out Exception exception, bool @public = false,
			bool cryptoApiFormat = false)
		{
			const string source = "XmlGOSTCryptoUtils.GetCertificate(string, out Exception, bool, bool)";
			exception = null;
			X509Certificate2 certificate = null;
			if (serialNumber == null)
			{
				exception = new ArgumentNullException("serialNumber", "Сертификат с серийным номером '" + serialNumber + "' не найден.") { Source = source };
			}
			else
			{
				// Formatting runs before the search, so the exception message shows the formatted
				// number, not the one passed in.
				serialNumber = FormatCertificateSerialNumber(serialNumber, cryptoApiFormat);

				// Only CurrentUser stores are searched. Private mode uses My only. Public mode
				// tries TrustedPeople, then AddressBook, then TrustedPublisher.
				foreach (StoreName currentStoreName in !@public
					? new[] { StoreName.My }
					: new[] { StoreName.TrustedPeople, StoreName.AddressBook, StoreName.TrustedPublisher })
				{
					// поиск сертификата
					X509Store store = new X509Store(currentStoreName, StoreLocation.CurrentUser);
					store.Open(OpenFlags.OpenExistingOnly);
					try
					{
						// validOnly is false, so expired or untrusted certificates are returned as
						// well.
						X509Certificate2Collection findedCertificates = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
						if (findedCertificates.Count > 0)
							certificate = findedCertificates[0];
					}
					finally { store.Close(); }

					// The first store with a match wins, and later stores are not opened.
					if (certificate != null)
					{
						break;
					}
				}
				if (certificate == null)
				{
					exception = new Exception("Сертификат с серийным номером '" + serialNumber + "' не найден.")
					{ Source = source };
				}
			}
			return certificate;
		}

		/// <summary>
		/// Метод расшифровывает документ c зашифрованными данными
		/// Не выполняет проверку аттрибутов SessionKeyEncAlg ("http://www.w3.org/2001/10/xml-exc-c14n#")
		/// и SessionKeyEncAlg (для RSA "http://www.w3.org/2001/04/xmlenc#rsa-1_5",
		/// для ГОСТ "http://www.w3.org/2001/04/xmlenc#kt_gost2001_`сс_гост2001"),
		/// выполняются требования только спецификации XML Encryption Syntax and Processing
		/// (данная реализация используется для шифрования/расшифрования документов 
		/// при запросах к сервисам ФСС)
		/// </summary>
		/// <param name="document">Документ для расшифрования</param>
		/// <param name="certificate">Сертификат полюателя для расшифрования сообщения</param>
		/// <param name="exception">Исключение возникшее при выполнении</param>
		/// <returns>Расшифрованный документ или <c>null</c>, если произошла ошибка</returns>
		[SecuritySafeCritical]
		public static XmlDocument DecryptSoapRequest(XmlDocument document, X509Certificate2 certificate,
			out Exception exception)
		{
			try
			{
				// Failure to get the private key is reported through the out exception. The key is
				// disposed after decryption.
				using (GostAsymmetricAlgorithm privateKey = (GostAsymmetricAlgorithm)certificate.GetPrivateKeyAlgorithm())
				{
					return DecryptSoapRequest(document, privateKey, out exception);
				}
			}
			catch (Exception ex)
			{
				exception = ex;
				return null;
			}
		}

		#endregion Public methods
	}
}
