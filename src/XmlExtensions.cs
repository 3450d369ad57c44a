using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace GostCryptography
{
	/// <summary>
	/// Методы расширения для преобразования и обхода xml-документов
	/// </summary>
	public static class XmlExtensions
	{
		/// <summary>
		/// Метод преобразует XmlElement в XElement
		/// </summary>
		/// <param name="element">Xml-элемент</param>
		/// <returns>Экземпляр класса XElement</returns>
		public static XElement ToXElement(this XmlElement element)
		{
			return XElement.Parse(element.OuterXml);
		}

		/// <summary>
		/// Метод преобразует XDocument в XmlDocument, сохраняя декларацию
		/// </summary>
		/// <param name="document">Xml-документ</param>
		/// <returns>Экземпляр класса XmlDocument</returns>
		public static XmlDocument ToXmlDocument(this XDocument document)
		{
			XmlDocument result = new XmlDocument();
			using (XmlReader reader = document.CreateReader())
			{
				result.Load(reader);
			}
			XDeclaration declaration = document.Declaration;
			if (declaration != null)
				result.InsertBefore(result.CreateXmlDeclaration(declaration.Version, declaration.Encoding, declaration.Standalone),
					result.FirstChild);
			return result;
		}

		/// <summary>
		/// Метод выбирает узел по пути из локальных имен дочерних элементов, разделенных '/'
		/// (пространства имен и префиксы не учитываются, начальный '/' пропускается)
		/// </summary>
		/// <param name="node">Узел, от которого строится путь</param>
		/// <param name="path">Путь, например "/Body/EncryptedData"</param>
		/// <returns>Найденный элемент или <c>null</c>, если какого-либо шага пути нет</returns>
		public static XmlNode SelectNodeByPath(this XmlNode node, string path)
		{
			foreach (string step in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				node = node?.ChildNodes.OfType<XmlElement>().FirstOrDefault(child => child.LocalName == step);
			}
			return node;
		}
	}
}
