// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

using GostCryptography.Base;

namespace GostCryptography.Config
{
	/// <summary>
	/// Настройки типов криптопровайдеров по умолчанию
	/// </summary>
	public static class GostCryptoConfig
	{
		/// <summary>
		/// Тип провайдера для ключей ГОСТ Р 34.10-2001
		/// </summary>
		public static ProviderType ProviderType { get; set; } = ProviderType.CryptoPro;

		/// <summary>
		/// Тип провайдера для ключей ГОСТ Р 34.10-2012 (256 бит)
		/// </summary>
		public static ProviderType ProviderType_2012_512 { get; set; } = ProviderType.CryptoPro_2012_512;

		/// <summary>
		/// Тип провайдера для ключей ГОСТ Р 34.10-2012 (512 бит)
		/// </summary>
		public static ProviderType ProviderType_2012_1024 { get; set; } = ProviderType.CryptoPro_2012_1024;
	}
}
