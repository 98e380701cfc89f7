/*
 * Loads an XML string into an XmlDocument and reads the text of a single element by tag name, with
 * GetNodeContents building on GetXmlDocument.
 */
using System;
using System.Xml;

namespace Minenex.Tools
{
/// <summary>
/// Provides tools for XML document processing
/// </summary>
public static class XmlTools
{
	public static XmlDocument GetXmlDocument(string sXML)
	{
        if (String.IsNullOrEmpty(sXML))
            return null;

        try {
            XmlDocument pXmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // input.
            pXmlDoc.XmlResolver = null;
            pXmlDoc.LoadXml(sXML);
            return pXmlDoc;
        }
        catch (Exception) {
            // Any parse error yields null, the same as for null or empty input.
            return null;
        }
	}

    public static string GetNodeContents(string sXML, string sTagName)
    {
        XmlDocument pXmlDoc = GetXmlDocument(sXML);
        if (pXmlDoc == null)
            throw new InvalidCastException(String.Format("Invalid XML given: \"{0}\"", sXML));

        XmlNodeList lNodes = pXmlDoc.GetElementsByTagName(sTagName);
        // The tag is searched across the whole document, so zero or several matches throw.
        // InnerText joins all descendant text of the one match.
        if (lNodes.Count != 1)
            throw new ArgumentException(String.Format("There must be exactly one match of tag name. " + 
                                        "Tag name: \"{0}\". Matches: {1}. XML: \"{2}\".",
                                        sTagName, lNodes.Count, sXML));

        return lNodes[0].InnerText;
    }
}
}
