using System;
using System.Xml;
using System.IO;

namespace Galvira.Util
{
  /// <summary>
  /// Static helper functions to manipulate Xml.
  /// </summary>
  internal static class XmlUtil
  {
    /// <summary>
    /// Returns an XmlNode as a string
    /// </summary>
    public static string XmlToString(XmlNode aXmlNode)
    {
      // Flushing and closing the writer before reading aOutput makes sure all indented output has
      // been written to it.
      StringWriter aOutput = new StringWriter();
      XmlTextWriter aXmlWriter = new XmlTextWriter(aOutput);
      aXmlWriter.Formatting = System.Xml.Formatting.Indented;
      aXmlWriter.Indentation = 4;
      aXmlWriter.IndentChar = ' ';
      aXmlNode.WriteTo(aXmlWriter);
      aXmlWriter.Flush();
      aXmlWriter.Close();
      aOutput.Close();
      return aOutput.ToString();
    }

    /// <summary>
    /// Attemps to get the first sibling of XmlElement. Assumes elements of same name are 
    /// grouped together in XML. Returns next element if name matches, otherwise returns null.
    /// </summary>
    public static XmlElement NextSibling(XmlElement xmlElement)
    {
      // Skips comments, whitespace and other non-element nodes; the first element found decides
      // the result, so a differently named element in between ends the search with null.
      if (xmlElement == null)
        throw new ArgumentNullException();

      XmlNode aNode = xmlElement.NextSibling;
      while (true)
      {
        if (aNode == null)
        { // Node failed to match, so return as null
          xmlElement = null;
          break;
        }
        if (aNode.NodeType == XmlNodeType.Element)
        {
          if (aNode.LocalName == xmlElement.LocalName)
          { // Return siblign as new element
            xmlElement = (XmlElement)aNode;
          }
          else
          { // Node failed to match, so return as null
            xmlElement = null;
          }
          break;
        }
        // Continue iterating until element is found
        aNode = aNode.NextSibling;
      }
      // Null means there is no further sibling element with the same local name.
      return xmlElement;
    }

  }

}
