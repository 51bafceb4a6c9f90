/*
 * Integer that can be absent, read from and written to XML and stored as a long; an empty element
 * means no value.
 */
using System;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;

namespace MelreLin.Communication.Net
{
	public class NullableInt : IXmlSerializable
	{
		public NullableInt()
		{
		}

		public NullableInt(long value)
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
				// Throws on non-numeric text or on values beyond the long range.
				value = Convert.ToInt64(str);
				hasValue = true;
			}
		}

		void System.Xml.Serialization.IXmlSerializable.WriteXml(XmlWriter writer)
		{
			if (hasValue)
				writer.WriteString(value.ToString());
		}

		#endregion

		public bool HasValue
		{
			get { return hasValue; }
		}

		public long Value
		{
			get { return value; }
		}

		/// <summary>
		/// Unchecked narrowing keeps the low 32 bits: 4294967297 becomes 1.
		/// </summary>
		public int IntValue
		{
			get { return (int) value; }
		}

		private long value;
		private bool hasValue;

	}
}
