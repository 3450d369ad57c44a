/*
 * Creates GOST certificates for a test class, tracks every one it hands out or stores, and removes
 * them when xUnit disposes the class fixture. The constructor touches each of the four CurrentUser
 * stores once. Create and AddToStore record certificates in one shared list. Dispose removes each
 * recorded certificate from all four stores before deleting its key container.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;

namespace Security.Tests
{
	/// <summary>
	/// Сертификаты и ключи, созданные тестами класса; удаляются вместе с записями в хранилищах
	/// </summary>
	public sealed class Certificates : IDisposable
	{
		public const string Gost2001 = "1.2.643.2.2.19";
		public const string Gost2012_256 = "1.2.643.7.1.1.1.1";
		public const string Gost2012_512 = "1.2.643.7.1.1.1.2";

		/// <summary>
		/// These are the stores the constructor prepares and Dispose cleans, so a certificate that
		/// AddToStore puts in any other store stays there.
		/// </summary>
		private static readonly StoreName[] StoreNames = { StoreName.My, StoreName.TrustedPeople, StoreName.AddressBook, StoreName.TrustedPublisher };
		private readonly List<X509Certificate2> _created = new List<X509Certificate2>();

		public Certificates()
		{
			// в Linux хранилище CurrentUser появляется, только когда в него впервые записывают сертификат
			using (ECDsa key = ECDsa.Create())
			using (X509Certificate2 marker = new CertificateRequest("CN=Security.Tests", key, HashAlgorithmName.SHA256)
				.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
			{
				foreach (StoreName storeName in StoreNames)
				{
					using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
					{
						store.Open(OpenFlags.ReadWrite);
						store.Add(marker);
						// Removing the marker right after adding it means the store exists
						// afterwards but no marker is left in it.
						store.Remove(marker);
					}
				}
			}
		}

		public X509Certificate2 Create(string keyAlgorithm = Gost2012_256)
		{
			X509Certificate2 certificate = GostKeyContainer.CreateCertificate(keyAlgorithm, "CN=Security.Tests");
			// The lock is needed because the list is shared by every test that uses the fixture.
			lock (_created)
			{
				_created.Add(certificate);
			}
			return certificate;
		}

		public X509Certificate2 AddToStore(StoreName storeName, X509Certificate2 certificate)
		{
			lock (_created)
			{
				_created.Add(certificate);
			}
			using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(certificate);
			}
			return certificate;
		}

		public void Dispose()
		{
			// Store entries go first, then key containers, for every recorded certificate, whether
			// or not it was ever added to a store.
			foreach (StoreName storeName in StoreNames)
			{
				using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.ReadWrite);
					foreach (X509Certificate2 certificate in _created)
					{
						store.Remove(certificate);
					}
				}
			}
			foreach (X509Certificate2 certificate in _created)
			{
				GostKeyContainer.Delete(certificate);
			}
		}
	}
}
