/*
 * Runs each XmlGOSTCryptoUtils operation over the two xml files named on the command line and
 * prints one line per call. Main creates a GOST R 34.10-2012 key and self-signed certificate, and
 * puts the certificate in the current user's My store for the run. Run then signs the first file,
 * signs the SOAP file's Body, encrypts it and decrypts it, verifying each signed result and saving
 * results beside the inputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography;
using GostCryptography.Base;

namespace Example
{
	/// <summary>
	/// Пример: каждая операция XmlGOSTCryptoUtils над xml-файлами, переданными в командной строке
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Two arguments sign the whole document; four also pass the third and fourth to
			// SignXml.
			if (args.Length != 2 && args.Length != 4)
			{
				Console.Error.WriteLine("Использование: dotnet run --project example -- <document.xml> <soap.xml> [<element name> <id>]");
				return 1;
			}

			// часть хост-программы: ключ ГОСТ Р 34.10-2012 (256 бит) и самоподписанный сертификат в CurrentUser My
			X509Certificate2 certificate = GostKeyContainer.CreateCertificate("1.2.643.7.1.1.1.1", "CN=Security Example");
			using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(certificate);
			}
			// The finally block removes the certificate and deletes its key file even when Run
			// throws.
			try
			{
				Run(args, certificate);
			}
			finally
			{
				using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.ReadWrite);
					store.Remove(certificate);
				}
				GostKeyContainer.Delete(certificate);
			}
			return 0;
		}

		private static void Run(string[] args, X509Certificate2 certificate)
		{
			Exception exception;
			// Each call reports failure through its out exception, which Print shows in place of
			// the result.
			Print("SetCryptoProviderType", XmlGOSTCryptoUtils.SetCryptoProviderType(XmlGOSTCryptoUtils.CryptoPro_2012_512, out exception), exception);
			Print("GetCertificate", XmlGOSTCryptoUtils.GetCertificate(certificate.SerialNumber, out exception)?.Subject, exception);
			Print("FindGostCertificates", XmlGOSTCryptoUtils.FindGostCertificates().Count(), null);

			XmlDocument signed = args.Length == 4
				? XmlGOSTCryptoUtils.SignXml(Load(args[0]), certificate, out exception, args[2], args[3])
				: XmlGOSTCryptoUtils.SignXml(Load(args[0]), certificate, out exception);
			// Save returns null for a null document, so a failed call prints its error and writes
			// no file.
			Print("SignXml", Save(signed, args[0], ".signed.xml"), exception);
			Verify(signed);

			XmlDocument signedSoap = XmlGOSTCryptoUtils.SignSOAP(Load(args[1]), certificate, "//soapenv:Body", "body", "example", out exception);
			Print("SignSOAP", Save(signedSoap, args[1], ".signed.xml"), exception);
			Verify(signedSoap);
			// Encryption needs the signed SOAP document, so the remaining steps are skipped
			// without it.
			if (signedSoap == null)
				return;

			XmlDocument encrypted = XmlGOSTCryptoUtils.EncryptSoapRequest(signedSoap, certificate, certificate,
				ProviderType.CryptoPro_2012_512, out exception);
			Print("EncryptSoapRequest", Save(encrypted, args[1], ".encrypted.xml"), exception);
			if (encrypted == null)
				return;
			XmlDocument decrypted = XmlGOSTCryptoUtils.DecryptSoapRequest(encrypted, certificate, out exception);
			Print("DecryptSoapRequest", decrypted?.DocumentElement?.Name, exception);
			// This checks that the signature made by SignSOAP still verifies after encryption and
			// decryption.
			Verify(decrypted);
		}

		private static XmlDocument Load(string path)
		{
			XmlDocument document = new XmlDocument();
			document.Load(path);
			return document;
		}

		private static string Save(XmlDocument document, string path, string extension)
		{
			if (document == null)
				return null;
			// ChangeExtension replaces the last extension: request.xml with ".signed.xml" gives
			// request.signed.xml.
			string result = Path.ChangeExtension(path, extension);
			document.Save(result);
			return result;
		}

		private static void Verify(XmlDocument document)
		{
			if (document == null)
				return;
			XmlGOSTCryptoUtils.VerifyXml(document, out X509Certificate2 signer, out string result, out Exception exception);
			Print("VerifyXml", result, exception);
		}

		private static void Print(string method, object result, Exception exception)
		{
			// A set exception takes priority over the result, and a null result prints as nothing
			// after the colon.
			Console.WriteLine(method + ": " + (exception != null ? "ошибка: " + exception.Message : result));
		}
	}
}
