/*
 * Boolean that can be absent, read from and written to XML: an empty element reads as no value,
 * and nothing is written when there is no value.
 */
using System;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;

namespace MelreLin.Communication.Net
{
	public class NullableBool : IXmlSerializable
	{
		/// <summary>
		/// Leaves HasValue false and Value false.
		/// </summary>
		public NullableBool()
		{
		}

		public NullableBool(bool value)
		{
			this.hasValue = true;
			this.value = value;
		}

		#region IXmlSerializable Members

		XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
		{
			return null;
		}

		void System.Xml.Serialization.IXmlSerializable.ReadXml(XmlReader reader)
		{
			var str = reader.ReadElementString();

			if (String.IsNullOrEmpty(str))
			{
				hasValue = false;
			}
			else
			{
				// Convert.ToBoolean accepts true or false in any case and throws FormatException
				// on other text.
				value = Convert.ToBoolean(str);
				hasValue = true;
			}
		}

		void System.Xml.Serialization.IXmlSerializable.WriteXml(XmlWriter writer)
		{
			// Written in lower case, so true becomes "true" rather than "True".
			if(hasValue)
				writer.WriteString(value.ToString().ToLower());
		}

		#endregion


		public bool HasValue
		{
			get { return hasValue; }
		}

		public bool Value
		{
			get { return value; }
		}

		private bool value;
		private bool hasValue;
	}
}
