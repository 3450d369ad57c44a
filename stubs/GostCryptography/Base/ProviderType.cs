// Стенд-ин библиотеки GostCryptography и криптопровайдера CryptoPro/ViPNet CSP:
// алгоритмы ГОСТ вычисляет BouncyCastle (см. README.md).

namespace GostCryptography.Base
{
	/// <summary>
	/// Типы криптопровайдеров (номера типов CSP)
	/// </summary>
	public enum ProviderType
	{
		VipNet = 2,
		CryptoPro = 75,
		VipNet_2012_512 = 77,
		VipNet_2012_1024 = 78,
		CryptoPro_2012_512 = 80,
		CryptoPro_2012_1024 = 81
	}
}
