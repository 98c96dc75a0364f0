/*
 * Reads a configuration node that describes which values to take from an input XML document, then
 * uses those values as lookup keys into an ExternalData file. Init parses namespace prefixes, the
 * FindData rules, the data file path and the settings key path. SetFindData fills every rule from
 * a document, with fallbacks from a caller dictionary, and rebuilds listKV. GetFileSettings and
 * GetExternalData then query exData with listKV, so calls must follow Init, SetFindData, then
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DP_LineConverter
{
    public class FindFormat
    {
        /// <summary>
        /// One FindData rule: key is the config element name, xpath the path in the input document,
        /// nodeType picks attribute value or inner text, nameAttr the attribute read for Attribute,
        /// data the value from the last SetFindData.
        /// </summary>
        public class FindInfo
        {
            public String key = "";
            public XmlNodeType nodeType = XmlNodeType.Attribute;
            public String xpath = "";
            public String nameAttr = "";
            public String data = "";
            public Boolean Required = true;
            public Boolean Replaced = false;
        }

        private XmlNamespaceManager nsmgr;
        public XmlNamespaceManager NamespaceManager
        {
            get {return nsmgr;}
        }


        public ExternalData exData = new ExternalData();

        /// <summary>
        /// Slash-separated key list for GetFileSettings; each segment but the last must be a key in
        /// listKV.
        /// </summary>
        public String findPath = "";
        public Dictionary<String, FindInfo> listFindInfo = new Dictionary<string, FindInfo>();
        /// <summary>
        /// Values by key from the last successful SetFindData plus caller keys, used as lookup
        /// values for exData.
        /// </summary>
        public Dictionary<String, String> listKV = new Dictionary<string, string>();

        /// <summary>
        /// When false, Init still requires ExternalFile/File but skips loading it, so exData stays
        /// empty and lookups throw.
        /// </summary>
        private Boolean bLoadExtDoc = true;

        public FindFormat()
        {
        }

        public FindFormat(Boolean LoadExtDoc)
        {
            bLoadExtDoc = LoadExtDoc;
        }



        public void Init(System.Xml.XmlNode xNode)
        {
            XmlNode xn = null;

            // namespaces
            nsmgr = new XmlNamespaceManager(xNode.OwnerDocument.NameTable);
            String sUri = "";

            // A Namespace entry with no Uri text is skipped; one with a Uri but no Prefix throws.
            XmlNodeList xlist = xNode.SelectNodes("Namespaces/Namespace");
            foreach (XmlNode xnamespace in xlist)
            {
                xn = xnamespace.SelectSingleNode("Uri");
                if ((xn != null) && (xn.InnerText.Trim().Length > 0))
                {
                    sUri = xn.InnerText.Trim();
                    xn = xnamespace.SelectSingleNode("Prefix");
                    if ((xn == null) || (xn.InnerText.Trim().Length <= 0))
                    {
                        throw (new System.Exception("Не задан префикс"));
                    }
                    nsmgr.AddNamespace(xn.InnerText.Trim(), sUri);
                }
            }

            // find search path
            listFindInfo.Clear();
            xn = xNode.SelectSingleNode("FindData");
            if (xn == null)
            {
                throw (new System.Exception("Не найден элемент 'FindData'"));
            }

            FindInfo finfo = null;
            XmlAttribute xattr = null;
            foreach (XmlNode xnf in xn.ChildNodes)
            {
                if (xnf.NodeType == XmlNodeType.Element)
                {
                    if (xnf.InnerText.Trim().Length <= 0)
                    {
                        throw (new System.Exception("Не задан путь поиска для элемента '" + xnf.Name + "'"));
                    }

                    finfo = new FindInfo();
                    finfo.key = xnf.Name;
                    finfo.xpath = xnf.InnerText.Trim();

                    xattr = xnf.Attributes["Type"];
                    if ((xattr == null) || (xattr.Value.Trim().Length <= 0))
                    {
                        throw (new System.Exception("Не задан тип поиска для элемента '" + xnf.Name + "'"));
                    }

                    // Type must be an XmlNodeType member name, matched case-sensitively; anything
                    // other than Attribute makes SetFindData read inner text.
                    if (!Enum.TryParse<XmlNodeType>(xattr.Value.Trim(), out finfo.nodeType))
                    {
                        throw (new System.Exception("Неверное значение типа для элемента '" + xnf.Name + "'"));
                    }

                    if (finfo.nodeType == XmlNodeType.Attribute)
                    {
                        xattr = xnf.Attributes["Name"];
                        if ((xattr == null) || (xattr.Value.Trim().Length <= 0))
                        {
                            throw (new System.Exception("Не задано наименование атрибута для элемента '" + xnf.Name + "'"));
                        }
                        finfo.nameAttr = xattr.Value.Trim();
                    }

                    xattr = xnf.Attributes["Required"];
                    // Required is cleared only by the text false, Replaced set only by true, both
                    // case-insensitively; other text keeps the default.
                    if ((xattr != null) && (xattr.Value.Trim().ToUpper() == "FALSE"))
                    {
                        finfo.Required = false;
                    }

                    xattr = xnf.Attributes["Replaced"];
                    if ((xattr != null) && (xattr.Value.Trim().ToUpper() == "TRUE"))
                    {
                        finfo.Replaced = true;
                    }

                    if (listFindInfo.ContainsKey(finfo.key))
                    {
                        throw (new System.Exception("Ключ '"+finfo.key+"' уже есть."));
                    }

                    listFindInfo.Add(finfo.key, finfo);

                }
            }

            xn = xNode.SelectSingleNode("ExternalFile/File");
            if ((xn == null) || (xn.InnerText.Trim().Length <= 0))
            {
                throw (new System.Exception("Не задан путь к файлу данных."));
            }

            if (bLoadExtDoc) {
            exData.Init(xn.InnerText.Trim());
            }

            xn = xNode.SelectSingleNode("ExternalFile/SettingsPath");
            if ((xn == null) || (xn.InnerText.Trim().Length <= 0))
            {
                throw (new System.Exception("Не задан путь к файлу настроек."));
            }

            findPath = xn.InnerText.Trim();

        }

        public void SetEmptyData()
        {
            foreach (FindInfo finfo in listFindInfo.Values)
            {
                finfo.data = "";
            }
        }

        /// <summary>
        /// Either returns true or throws. On a throw listKV keeps the previous run's content, since
        /// it is rebuilt only after every rule succeeds.
        /// </summary>
        public Boolean SetFindData(XmlDocument doc, Dictionary<String, String> listDK)
        {
            String str = "";
            XmlNode xn = null;

            SetEmptyData();
            foreach (FindInfo finfo in listFindInfo.Values)
            {
                str = "";
                // An xpath equal to the root's name selects the root itself, because a path
                // evaluated from the root looks only below it.
                if (doc.DocumentElement.Name != finfo.xpath)
                {
                     xn = doc.DocumentElement.SelectSingleNode(finfo.xpath, nsmgr);
                }
                else
                {
                    xn = doc.DocumentElement;
                }
                if (xn == null)
                {
                    // A missing node falls back to listDK[key] when the rule is Replaced and
                    // listDK also has a "Replaced" key, or when the rule is not Required;
                    // otherwise it is an error.
                    if ((finfo.Replaced) && (listDK.ContainsKey(finfo.key)) && (listDK.ContainsKey("Replaced")))
                    {
                        str = listDK[finfo.key];
                    }
                    else
                    if ((!finfo.Required)&&(listDK.ContainsKey(finfo.key)))
                    {
                        str = listDK[finfo.key];
                    }
                    else
                    {
                        throw (new System.Exception("Не найден элемент '" + finfo.xpath + "' во входном файле."));
                    }
                }
                else
                {
                    if (finfo.nodeType == XmlNodeType.Attribute)
                    {
                        // A missing attribute leaves str empty, which fails the check below unless
                        // replaced.
                        if (xn.Attributes[finfo.nameAttr] != null)
                        {
                            str = xn.Attributes[finfo.nameAttr].Value.Trim();
                        }
                    }
                    else
                    {
                        str = xn.InnerText.Trim();
                    }

                    // With the "Replaced" marker present, the caller's value overrides even one
                    // found in the document.
                    if ((finfo.Replaced)&&(listDK.ContainsKey(finfo.key)) && (listDK.ContainsKey("Replaced")))
                    {
                        str = listDK[finfo.key];
                    }
                }

                // An empty result throws even for rules that are not Required.
                if (str.Length <= 0)
                {
                    throw (new System.Exception("Не найдены данные для элемента '" + finfo.xpath + "' во входном файле."));
                }

                finfo.data = str;

            }

            listKV.Clear();
            foreach (FindInfo finfo in listFindInfo.Values)
            {
                listKV.Add(finfo.key, finfo.data);
            }

            // add call extern keys
            foreach (String key in listDK.Keys)
            {
                if (!listKV.ContainsKey(key))
                {
                    listKV.Add(key, listDK[key]);
                }
            }
            return (true);
        }

        /// <summary>
        /// Looks up the settings value through findPath with the values from the last SetFindData.
        /// </summary>
        public String GetFileSettings()
        {
            return (exData.GetData(findPath, listKV));
        }

        public String GetExternalData(String keys)
        {
            return (exData.GetData(keys, listKV));
        }

    }
}
