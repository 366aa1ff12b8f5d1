using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Simple.FileFunctions
{
	/// <summary>XML (de)serialization helpers for settings files.</summary>
	public static class Serializer
	{
		/// <summary>The object an XML text holds, read with XmlSerializer.</summary>
		public static T DeserializeFromStringBuilder<T>(StringBuilder xml)
		{
			using (StringReader reader = new StringReader(xml.ToString()))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}

		/// <summary>
		/// Sets on <paramref name="target"/> only the values the XML names: each element under the
		/// root goes to the property serialized under that name; a section whose object exists is
		/// walked the same way, other values replace the property's.
		/// </summary>
		public static void ApplyXmlOverrides<T>(T target, string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			ApplyElements(target, document.DocumentElement);
		}

		private static void ApplyElements(object target, XmlElement parent)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				PropertyInfo property = element == null ? null : FindProperty(target.GetType(), element.Name);
				if (property == null) continue;

				Type type = property.PropertyType;
				object current = property.GetValue(target, null);
				bool section = type.IsClass && type != typeof(string) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
				if (section && current != null)
				{
					ApplyElements(current, element);
				}
				else if (property.CanWrite)
				{
					using (XmlNodeReader reader = new XmlNodeReader(element))
					{
						property.SetValue(target, new XmlSerializer(type, new XmlRootAttribute(element.Name)).Deserialize(reader), null);
					}
				}
			}
		}

		private static PropertyInfo FindProperty(Type type, string elementName)
		{
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (Attribute.IsDefined(property, typeof(XmlIgnoreAttribute))) continue;
				XmlElementAttribute element = (XmlElementAttribute)Attribute.GetCustomAttribute(property, typeof(XmlElementAttribute));
				string name = element != null && !string.IsNullOrEmpty(element.ElementName) ? element.ElementName : property.Name;
				if (name == elementName) return property;
			}
			return null;
		}
	}
}
