/*
 * Declares XmlWebRequest, a class with no members, so creating one holds no state and does
 * nothing.
 */
using System.Web;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MelreLin.Communication.Net
{
	public class XmlWebRequest
	{
	}
}
