/*
 * Builds an indented text dump of an object by reflection. Each InfoField property adds its label,
 * its value and a blank line. InfoSection properties recurse with one more space of indent.
 */
using System;
using System.Reflection;
using System.Text;

namespace CalvaTo
{
	public class UiInfo
	{
		public string GetString(object obj, string indent)
		{
			StringBuilder sb = new StringBuilder();
			Type type = obj.GetType();
			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				var type2 = prop.PropertyType;
				// The match is on the exact declared type, so properties typed as CheckField,
				// Selection or bool are not printed.
				if (type2 == typeof(InfoField))
				{
					InfoField value = (InfoField)prop.GetValue(obj);
					sb.AppendLine(indent + value.Name + ":");
					sb.AppendLine(indent + value.Value);
					sb.AppendLine(); //just for visual clarity
				}
				else
				{
					var subtype = prop.PropertyType;
					if (typeof(InfoSection).IsAssignableFrom(subtype))
					{
						object value = prop.GetValue(obj);
						sb.AppendLine(); //just for visual clarity
						string indent2 = indent + " ";
						sb.AppendLine(GetString(value, indent2));
						sb.AppendLine();
					}
				}
			}
			return sb.ToString();
		}
	}
}
