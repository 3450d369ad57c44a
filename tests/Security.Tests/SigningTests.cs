/*
 * Checks XML signing and verification with certificates from the shared fixture: whole documents,
 * a single element given by name and Id, and SOAP bodies selected by XPath. Verify is the common
 * check. Each test compares the text it returns, in the form Id="…": message, to tell a valid
 * signature from a broken one. The error tests check the exception messages for missing elements,
 * null arguments and unsigned documents.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GostCryptography;
using Xunit;

namespace Security.Tests
{
	public class SigningTests : IClassFixture<Certificates>
	{
		internal const string Document = "<Root><Data>Сведения</Data><Other>1</Other></Root>";
		internal const string Soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">{0}" +
			"<soapenv:Body><Request>Сведения</Request></soapenv:Body></soapenv:Envelope>";

		private readonly Certificates _certificates;

		public SigningTests(Certificates certificates)
		{
			_certificates = certificates;
		}

		internal static XmlDocument Load(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}

		/// <summary>
		/// VerifyXml must return true even for a tampered document, which
		/// ChangedDocumentFailsVerification relies on, because validity shows only in the returned
		/// text. The document is reparsed from OuterXml first, so verification works on the
		/// serialized markup.
		/// </summary>
		internal static string Verify(XmlDocument document, X509Certificate2 expectedSigner)
		{
			Assert.True(XmlGOSTCryptoUtils.VerifyXml(Load(document.OuterXml), out X509Certificate2 signer, out string result,
				out Exception exception), exception?.ToString());
			Assert.Equal(expectedSigner, signer);
			return result;
		}

		[Theory]
		[InlineData(Certificates.Gost2001)]
		[InlineData(Certificates.Gost2012_256)]
		[InlineData(Certificates.Gost2012_512)]
		public void SignedDocumentAndElementVerify(string keyAlgorithm)
		{
			X509Certificate2 certificate = _certificates.Create(keyAlgorithm);

			XmlDocument signed = XmlGOSTCryptoUtils.SignXml(Load(Document), certificate, out Exception exception);
			Assert.Null(exception);
			// Signing the whole document gives an empty Id in the result.
			Assert.Equal("Id=\"\": Подпись подтверждена", Verify(signed, certificate));

			signed = XmlGOSTCryptoUtils.SignXml(Load(Document), certificate, out exception, "Data", "data1");
			Assert.Equal("Id=\"data1\": Подпись подтверждена", Verify(signed, certificate));
		}

		[Fact]
		public void ChangedDocumentFailsVerification()
		{
			X509Certificate2 certificate = _certificates.Create();
			XmlDocument signed = XmlGOSTCryptoUtils.SignXml(Load(Document), certificate, out _, "Data", "data1");
			signed.DocumentElement["Data"].InnerText = "Другие сведения";
			Assert.Equal("Id=\"data1\": Подпись не действительна", Verify(signed, certificate));
		}

		[Fact]
		public void SignAndVerifyReportErrors()
		{
			X509Certificate2 certificate = _certificates.Create();
			// A missing element name gives null and an exception that names the element. An
			// element name given without an Id gives a message about a null id.
			Assert.Null(XmlGOSTCryptoUtils.SignXml(Load(Document), certificate, out Exception exception, "Missing", "m1"));
			Assert.Equal("Подписываемый элемент <Missing> отсутствует.", exception.Message);
			Assert.Null(XmlGOSTCryptoUtils.SignXml(Load(Document), certificate, out exception, "Data"));
			Assert.Equal("Параметр String id равен null.", exception.Message);
			Assert.Null(XmlGOSTCryptoUtils.SignXml(null, certificate, out exception));
			Assert.Equal("Параметр XmlDocument document равен null.", exception.Message);

			// An unsigned document makes VerifyXml return false, unlike a tampered one.
			Assert.False(XmlGOSTCryptoUtils.VerifyXml(Load(Document), out _, out _, out exception));
			Assert.Equal("Подпись xml-документа отсутствует.", exception.Message);
		}

		[Theory]
		[InlineData("<soapenv:Header/>")]
		[InlineData("")]
		public void SignedSoapVerifies(string header)
		{
			// The test runs once with an explicit empty Header and once with none, so both
			// envelope shapes are signed and verified.
			X509Certificate2 certificate = _certificates.Create();
			XmlDocument signed = XmlGOSTCryptoUtils.SignSOAP(Load(string.Format(Soap, header)), certificate,
				"//soapenv:Body", "body", "actor", out Exception exception);
			Assert.Null(exception);
			Assert.Equal("Id=\"body\": Подпись подтверждена", Verify(signed, certificate));

			signed.GetElementsByTagName("Request")[0].InnerText = "Другие сведения";
			Assert.Equal("Id=\"body\": Подпись не действительна", Verify(signed, certificate));
		}

		[Fact]
		public void SignSoapWithoutTargetElementFails()
		{
			// An XPath that matches nothing gives a null result and a NullReferenceException in
			// the out parameter.
			Assert.Null(XmlGOSTCryptoUtils.SignSOAP(Load(string.Format(Soap, "")), _certificates.Create(),
				"//soapenv:Missing", "body", "actor", out Exception exception));
			Assert.IsType<NullReferenceException>(exception);
		}
	}
}
