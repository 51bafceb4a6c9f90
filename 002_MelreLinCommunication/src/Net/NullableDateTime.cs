/*
 * Date and time that can be absent, read from and written to XML: an empty element means no value,
 * and a value is written in round-trip format.
 */
using System;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;

namespace MelreLin.Communication.Net
{
	public class NullableDateTime : IXmlSerializable
	{
		public NullableDateTime()
		{
		}

		public NullableDateTime(DateTime value)
		{
			this.hasValue = true;
			this.value = value;
		}

		#region IXmlSerializable Members

		XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Tries a general parse first, then exact "o", "u" and "s" formats; if all fail, the last
		/// ParseExact's FormatException leaves this method.
		/// </summary>
		void System.Xml.Serialization.IXmlSerializable.ReadXml(XmlReader reader)
		{
			var str = reader.ReadElementString();

			if (String.IsNullOrEmpty(str))
			{
				hasValue = false;
			}
			else
			{
				DateTime dtValue;
				if (DateTime.TryParse(str, out dtValue))
				{
					value = dtValue;
					hasValue = true;
				}
				else
				{
					try
					{
						// A null provider means the current culture's format information is used.
						value = DateTime.ParseExact(str, "o", null);
					}
					catch
					{
						try
						{
							value = DateTime.ParseExact(str, "u", null);
						}
						catch
						{
							value = DateTime.ParseExact(str, "s", null);
						}
					}
					hasValue = true;
				}
			}
		}

		void System.Xml.Serialization.IXmlSerializable.WriteXml(XmlWriter writer)
		{
			// The "o" format keeps the fraction and offset, so the text parses back to the same
			// value.
			if (hasValue)
				writer.WriteString(value.ToString("o"));
		}

		#endregion

		public bool HasValue
		{
			get { return hasValue; }
		}

		public DateTime Value
		{
			get { return value; }
		}

		private DateTime value;
		private bool hasValue;
	}
}
