/*
 * Writes text into an XML tree at a location given by a simple XPath, creating any missing
 * elements and a trailing attribute along the way. CreateNodeFromXPath splits the path with a
 * regex, probes each growing prefix against the tree, and appends any step that is absent under
 * the last node reached. SetXmlData calls it, sets the text of the returned node, then reorders
 * that node's parent among its siblings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace LorroDex
{
    public class DPXmlWriter
    {
        /// <summary>
        /// This is a recursive route to create a node if it does not exist.
        /// </summary>
        /// <param name="elem">This is the Xml Document Element.</param>
        /// <param name="xpath">This is a parsed Xpath expression.</param>
        /// <param name="nsmgr">xml Namespace manager to use URLs accross document.</param>
        public static XmlNode CreateNodeFromXPath(XmlNode elem, string xpath, XmlNamespaceManager nsmgr)
        {
            // Group 1 is an element step with an optional prefix, groups 3 and 4 hold one
            // [@name='value'] predicate, group 6 holds a numeric index, and group 7 holds an
            // attribute step written /@name without a prefix.
            Regex rex = new Regex(@"/+([\p{L}\d\.\-\:_]+)(\[@([\p{L}\d\.\-\:_]+)='([^']*)'\])?(\[([0-9]+)\])?|/@([\p{L}\d\.\-_]+)");
            // Double quotes become single quotes, so predicates written either way fit the regex's
            // '...' form.
            xpath = xpath.Replace('\"', '\'');
            string xpathstart = xpath;
            // Every regex alternative begins with '/', so without this the first step of "a/b"
            // would not match.
            if (xpathstart[0] != '/')
            {
                xpathstart = ("/" + xpathstart);
            }
            Match m = rex.Match(xpathstart);
            // The leading slash is dropped so the final check selects relative to elem rather than
            // from the document root.
            if (xpathstart[0] == '/')
            {
                xpathstart = xpathstart.Substring(1);
            }
            IDictionary<string, String> NmSp = nsmgr.GetNamespacesInScope(XmlNamespaceScope.All);

            XmlNode current = elem;
            StringBuilder sb = new StringBuilder();
            
            string xpath_segment = "";
            string element = "";
            string name = "";
            string value = "";
            string elemNum = "";
            string pId = "";
            string pNsp = "";
            string attribute = "";

            
            for (; m.Success; m = m.NextMatch())
            {
                xpath_segment = m.Groups[0].Value;
                element = m.Groups[1].Value;
                name = m.Groups[3].Value;
                value = m.Groups[4].Value;
                elemNum = m.Groups[6].Value;
                attribute = m.Groups[7].Value;

                pId = "";
                pNsp = "";

                // "p:item" gives pId "p" and pNsp "item"; a name without a colon goes wholly into
                // pNsp.
                int colsep = element.IndexOf(':');
                if (colsep >= 0)
                {
                    pId = element.Substring(0, colsep);
                    pNsp = element.Substring(colsep + 1);
                }
                else
                {
                    pNsp = element;
                }

                sb = sb.Append(xpath_segment);

                // pathSoFar is the concatenation of matched segments, e.g. "a/b[@id='x']" after
                // the second match of "/a/b[@id='x']".
                string pathSoFar = sb.ToString();
                if (pathSoFar[0] == '/')
                {
                    pathSoFar = pathSoFar.Substring(1);
                }
                XmlNode selElement = elem.SelectSingleNode(pathSoFar, nsmgr);
                // Building the node.
                if (selElement == null)
                {
                    // An attribute step adds an empty attribute to the current element, then
                    // re-selects it so the XmlAttribute becomes the result.
                    if (!String.IsNullOrEmpty(attribute))
                    {
                        ((XmlElement)current).SetAttribute(attribute, "");
                        selElement = elem.SelectSingleNode(pathSoFar, nsmgr);
                    }
                    else if(!String.IsNullOrEmpty(pNsp))
                    {
                        XmlElement appendElement = null;
                        if (pId.Length > 0)
                        {
                            // The prefix is looked up in the manager's in-scope namespaces; an
                            // unknown prefix makes the dictionary lookup throw
                            // KeyNotFoundException.
                            appendElement = elem.OwnerDocument.CreateElement(pNsp, NmSp[pId]);
                        }
                        else
                        {
                            appendElement = elem.OwnerDocument.CreateElement(pNsp);
                        }
                        // Setting the predicate attribute lets the same prefix path select this
                        // new element on later calls; the index in group 6 is not used when
                        // building.
                        if (!String.IsNullOrEmpty(name))
                        {
                            appendElement.SetAttribute(name, value);
                        }

                        current.AppendChild(appendElement);
                        selElement = appendElement;
                    }
                    else
                    {
                        throw new FormatException("The given xPath is not supported " + pathSoFar);
                    }
                }
                current = selElement;
            }

            // The whole path is evaluated again, so a path the created nodes still cannot satisfy,
            // such as an index past the existing count, raises an exception.
            if (elem.SelectSingleNode(xpathstart, nsmgr) == null)
            {
                throw new FormatException("The given xPath cannot be created " + xpath);
            }
            return current;
        }

        public static void SetXmlData(XmlNode xp, string xpath, string xtext, XmlNamespaceManager nsmgr)
        {

            XmlNode _x = xp;
            XmlNode _a = null;

            _a = CreateNodeFromXPath(xp, xpath, nsmgr);

            // On an element this replaces all children with a single text node; on an attribute it
            // sets the value.
            _a.InnerText = xtext;

            // The written node's parent (an attribute's owner element) moves to the front of its
            // siblings; nothing is moved when it is already first or is the document element.
            XmlNode _p = _a.NodeType == XmlNodeType.Attribute ? ((XmlAttribute)_a).OwnerElement : _a.ParentNode;
            if (_p.ParentNode.NodeType != XmlNodeType.Document && _p.ParentNode.FirstChild != _p)
            {
                _x = _p.ParentNode;
                _x.RemoveChild(_p);
                _x.InsertBefore(_p,_x.FirstChild);
            }

        }


    }
}
