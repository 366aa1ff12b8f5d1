using System;
using System.ComponentModel;
using System.Reflection;

namespace Simple.FileFunctions
{
	/// <summary>Enum helpers shared by the Simple.* parts.</summary>
	public static class Enums
	{
		/// <summary>The value's [Description] text, or its name where it has none.</summary>
		public static string GetEnumDescription(this Enum value)
		{
			FieldInfo field = value.GetType().GetField(value.ToString());
			DescriptionAttribute description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
			return description == null ? value.ToString() : description.Description;
		}
	}
}
