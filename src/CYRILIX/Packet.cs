/*
 * Collects XML elements under one Packet root element. MarkupIn copies the element children of a
 * named root from other markup into it, and MarkupOut returns the collection with or without that
 * root.
 */
using System.Xml;

namespace Library
{
	public class Packet
	{
		XmlDocument Bank;

		public Packet ()
		{
			Reset();
		}
		public void Reset ()
		{
			Bank = new XmlDocument();
			Bank.AppendChild(Bank.CreateElement("Packet"));
		}
		public void MarkupIn (string a_markup, string a_root)
		{
			XmlDocument xml = new XmlDocument();

			xml.LoadXml(a_markup);

			// Text, comments and whitespace are skipped. ImportNode is needed because a node
			// cannot be appended to another document.
			foreach (XmlNode node in xml[a_root].ChildNodes)
				if (node is XmlElement)
					Bank.DocumentElement.AppendChild(Bank.ImportNode(node, true));
		}
		public string MarkupOut (bool a_root)
		{
			return a_root ? Bank.DocumentElement.OuterXml : Bank.DocumentElement.InnerXml;
		}
	};
}
