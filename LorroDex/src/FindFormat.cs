/*
 * Reads a lookup configuration from an XML settings node and uses it to collect key values from
 * input documents for searching external data. Init registers namespace prefixes, reads
 * XPathParent, builds listFindInfo from the FindData children (simple XPath or attribute lookups,
 * or ComplexData fields passed to ic.ParseField), and records the data file and settings path.
 * SetFindData then fills the non-dynamic entries from a document's root element and rebuilds
 * listKV from them plus caller-supplied values. SetDynamicData fills the dynamic entries relative
 * to a node chosen by the caller and updates listKV. GetExternalData and GetFileSettings answer
 * from listKV or through exData, so Init and SetFindData must run before them.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LorroDex
{
    public class FindFormat
    {

        /// <summary>
        /// Upper-case element name that marks a complex entry under FindData; Init compares it with
        /// the upper-cased element name, so any casing of the name matches.
        /// </summary>
        private const string DPF_COMPLEXDATA = "COMPLEXDATA";

        /// <summary>
        /// Данные внешнего файла
        /// </summary>
        protected ExternalData exData = new ExternalData();

        /// <summary>
        /// Пространство имен
        /// </summary>
        public XmlNamespaceManager nsmgr;
        /// <summary>
        /// Путь во внешнем файле к комплексным данным
        /// </summary>
        public string findPath = "";        
        /// <summary>
        /// Список для поиска
        /// </summary>
        public Dictionary<string, FindInfo> listFindInfo = new Dictionary<string, FindInfo>();
        /// <summary>
        /// Список значений
        /// </summary>
        public Dictionary<string, string> listKV = new Dictionary<string, string>();
        /// <summary>
        /// Необходимость загрузки внешних настроек
        /// </summary>
        protected bool bLoadExtDoc = true;
        /// <summary>
        /// Путь относительно которого стоится запрос в файле данных (динамический)
        /// </summary>
        public string xpathParent = "";

        /// <summary>
        /// Leaves bLoadExtDoc true, so Init will call exData.Init with the data file path.
        /// </summary>
        public FindFormat() { }
        /// <summary>
        /// Конструктор копирования
        /// </summary>
        /// <param name="f"></param>
        public FindFormat(FindFormat f)
        {
            // The namespace manager is the same object as in f until either instance runs Init,
            // which creates a new one; exData is taken over from f by plain assignment.
            this.exData = f.exData;
            this.nsmgr = f.nsmgr;
            this.findPath = f.findPath;
            this.bLoadExtDoc = f.bLoadExtDoc;
            this.xpathParent = f.xpathParent;
            // Each FindInfo is rebuilt through its copy constructor so that data and flag changes
            // in one instance do not reach the other; nodeComplex still refers to the same XmlNode
            // in both.
            this.listFindInfo.Clear();
            foreach (string key in f.listFindInfo.Keys)
            {
                this.listFindInfo[key] = new FindInfo(f.listFindInfo[key]);
            }
            this.listKV.Clear();
            foreach (string key in f.listKV.Keys)
            {
                this.listKV[key] = f.listKV[key];
            }
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="LoadExtDoc">Необходимость загрузки внешних настроек</param>
        public FindFormat(bool LoadExtDoc)
        {
            // False makes Init skip exData.Init, although ExternalFile/File must still be present
            // in the settings.
            this.bLoadExtDoc = LoadExtDoc;
        }

        /// <summary>
        /// Пространство имен
        /// </summary>
        public XmlNamespaceManager NamespaceManager
        {
            get { return nsmgr; }
        }

        /// <summary>
        /// Значение для получения внешних данных
        /// </summary>
        public string SourceKey
        {
            // Returns findPath, the slash-separated path from ExternalFile/SettingsPath;
            // GetDataFromList and IsDynamicSettings split it on '/'.
            get { return findPath; }
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="xNode"></param>
        public void Init(XmlNode xNode)
        {
            // Every exception raised inside, including any from exData.Init, is rethrown as a
            // plain Exception whose message is 'ProcessingFormat : ' plus the original message;
            // only the message is carried over.
            try
            {
                XmlNode node = null;
                // The manager uses the settings document's name table; the prefixes added here are
                // the ones SetFindData and SetDynamicData pass to SelectSingleNode and hand to ic.
                this.nsmgr = new XmlNamespaceManager(xNode.OwnerDocument.NameTable);
                string namespaceURI = "";
                XmlNodeList list = xNode.SelectNodes("Namespaces/Namespace");
                // A Namespace entry with an absent or blank Uri is skipped silently, but one with
                // a Uri must also have a non-blank Prefix or Init fails.
                foreach (XmlNode eList in list)
                {
                    node = eList.SelectSingleNode("Uri");
                    if ((node != null) && (node.InnerText.Trim().Length > 0))
                    {
                        namespaceURI = node.InnerText.Trim();
                        node = eList.SelectSingleNode("Prefix");
                        if ((node == null) || (node.InnerText.Trim().Length <= 0))
                        {
                            throw new Exception("Не задан префикс");
                        }
                        nsmgr.AddNamespace(node.InnerText.Trim(), namespaceURI);
                    }
                }

                // XPathParent is read before FindData because a dynamic ComplexData entry is
                // rejected while it is empty.
                xpathParent = "";
                node = xNode.SelectSingleNode("XPathParent");
                if ((node != null) && (node.InnerText.Trim().Length > 0))
                {
                    xpathParent = node.InnerText.Trim();
                }

                //задаем элементы поиска
                listFindInfo.Clear();
                FindInfo fInfo = null;
                // FindData is mandatory; if it has no element children listFindInfo stays empty
                // and SetFindData only copies listDK into listKV.
                node = xNode.SelectSingleNode("FindData");
                if (node == null)
                {
                    throw new Exception("Не найден элемент 'FindData'");
                }
                XmlAttribute xAttr = null;
                // Comments, text and other non-element children are ignored; because names are
                // compared upper-cased, 'ComplexData' and 'complexdata' both take the complex
                // branch.
                foreach (XmlNode eList in node.ChildNodes)
                {
                    if (eList.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (eList.Name.ToUpper() != DPF_COMPLEXDATA)
                    {
                        if (eList.InnerText.Trim().Length <= 0)
                        {
                            throw new Exception("Не задан путь поиска для элемента '" + eList.Name + "'");
                        }
                        // A simple entry is keyed by its element name and uses its trimmed inner
                        // text as the XPath; for example an element Code with text 'Header/Code'
                        // gives key 'Code' and xpath 'Header/Code'.
                        fInfo = new FindInfo();
                        fInfo.key = eList.Name;
                        fInfo.xpath = eList.InnerText.Trim();
                        xAttr = eList.Attributes["Type"];
                        if ((xAttr == null) || (xAttr.Value.Trim().Length <= 0))
                        {
                            throw new Exception("Не задан тип поиска для элемента '" + eList.Name + "'");
                        }
                        // Type must parse as an XmlNodeType member name such as 'Element' or
                        // 'Attribute'; Enum.TryParse without the ignore-case flag is
                        // case-sensitive, so 'element' fails.
                        if (!Enum.TryParse<XmlNodeType>(xAttr.Value.Trim(), out fInfo.nodeType))
                        {
                            throw new Exception("Неверное значение типа для элемента '" + eList.Name + "'");
                        }
                        // Only Attribute entries need Name; for every other type SetFindData and
                        // SetDynamicData read the node's InnerText instead.
                        if (fInfo.nodeType == XmlNodeType.Attribute)
                        {
                            xAttr = eList.Attributes["Name"];
                            if ((xAttr == null) || (xAttr.Value.Trim().Length <= 0))
                            {
                                throw new Exception("Не задано наименование атрибута для элемента '" + eList.Name + "'");
                            }
                            fInfo.nameAttr = xAttr.Value.Trim();
                        }
                        // The flags are tested case-insensitively: Required is turned off only by
                        // the text 'false', Replaced and Dynamic are turned on only by 'true'; any
                        // other value keeps the default.
                        xAttr = eList.Attributes["Required"];
                        if ((xAttr != null) && (xAttr.Value.Trim().ToUpper() == "FALSE"))
                        {
                            fInfo.Required = false;
                        }
                        xAttr = eList.Attributes["Replaced"];
                        if ((xAttr != null) && (xAttr.Value.Trim().ToUpper() == "TRUE"))
                        {
                            fInfo.Replaced = true;
                        }
                        xAttr = eList.Attributes["Dynamic"];
                        if ((xAttr != null) && (xAttr.Value.Trim().ToUpper() == "TRUE"))
                        {
                            fInfo.Dynamic = true;
                        }
                    }
                    else
                    {
                        // A complex entry takes its key from a Key child and keeps its Field child
                        // as nodeComplex for ic.ParseField; no xpath, Type or Required is read for
                        // it.
                        fInfo = new FindInfo();
                        XmlNode keyNode = eList.SelectSingleNode("Key");
                        if ((keyNode == null) || (keyNode.InnerText.Trim().Length <= 0))
                        {
                            throw new Exception("Не задан элемент 'Key'");
                        }
                        fInfo.key = keyNode.InnerText.Trim();
                        xAttr = eList.Attributes["Replaced"];
                        if ((xAttr != null) && (xAttr.Value.Trim().ToUpper() == "TRUE"))
                        {
                            fInfo.Replaced = true;
                        }
                        xAttr = eList.Attributes["Dynamic"];
                        if ((xAttr != null) && (xAttr.Value.Trim().ToUpper() == "TRUE"))
                        {
                            fInfo.Dynamic = true;
                        }
                        // Only complex entries are checked here; a simple entry marked Dynamic is
                        // accepted with an empty XPathParent.
                        if ((fInfo.Dynamic) && (xpathParent.Length <= 0))
                        {
                            throw new Exception("Не задан элемент 'XPathParent'");
                        }
                        keyNode = eList.SelectSingleNode("Field");
                        if (keyNode == null)
                        {
                            throw new Exception("Не задан элемент 'Field'");
                        }
                        fInfo.nodeComplex = keyNode;
                    }
                    // Keys are unique across simple and complex entries; a simple element named
                    // the same as another entry's Key aborts Init.
                    if (listFindInfo.ContainsKey(fInfo.key))
                    {
                        throw new Exception("Ключ '" + fInfo.key + "' уже есть.");
                    }
                    listFindInfo.Add(fInfo.key, fInfo);
                }

                // ExternalFile/File is required even when bLoadExtDoc is false; then only its
                // presence is checked and exData is left as it was.
                node = xNode.SelectSingleNode("ExternalFile/File");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задан путь к файлу данных.");
                }

                if (bLoadExtDoc)
                {
                    this.exData.Init(node.InnerText.Trim());
                }

                node = xNode.SelectSingleNode("ExternalFile/SettingsPath");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задан путь к файлу настроек.");
                }

                // findPath is a slash-separated list of keys, for example 'Region/City/Street';
                // IsDynamicSettings looks up every segment but the last in listKV.
                findPath = node.InnerText.Trim();

            }
            catch (Exception ex)
            {
                throw new Exception("ProcessingFormat : " + ex.Message);
            }
        }

        /// <summary>
        /// Задаем пустое значения данных
        /// </summary>
        public void SetEmptyData()
        {
            // Clears only FindInfo.data; listKV keeps its old values until SetFindData rebuilds
            // it.
            foreach (FindInfo fInfo in listFindInfo.Values)
            {
                fInfo.data = "";
            }
        }

        /// <summary>
        /// Задаем значения элементов поиска (по доступным статическим)
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="listDK"></param>
        /// <returns></returns>
        public bool SetFindData(XmlDocument doc, Dictionary<string, string> listDK, InputConvert ic)
        {
            // Fills every non-dynamic entry from doc, then rebuilds listKV. Any missing or empty
            // value throws, so the method returns true whenever it finishes.
            string data = "";
            XmlNode fNode = null;
            SetEmptyData();
            bool bCErr = true;
            // ic receives this instance's namespace manager so ParseField resolves the same
            // prefixes as the simple XPath lookups.
            ic.nsmgr = this.nsmgr;
            foreach (FindInfo fInfo in listFindInfo.Values)
            {
                data = "";
                // An entry made static by the previous document's substitute is dynamic again.
                if (fInfo.Substituted)
                {
                    fInfo.Dynamic = true;
                    fInfo.Substituted = false;
                }
                if (fInfo.Dynamic)
                {
                    // A dynamic entry is skipped here; SetDynamicData fills it later from nodes of
                    // the data file. The exception is a substitute supplied in listDK, which makes
                    // the entry static for this document.
                    if ((fInfo.Replaced) && (listDK.ContainsKey(fInfo.key)) && (listDK.ContainsKey("Replaced")))
                    {
                        data = listDK[fInfo.key];
                        if (data.Length <= 0)
                        {
                            throw new Exception("Не найдены данные для элемента '" + fInfo.xpath + "' во входном файле.");
                        }
                        fInfo.data = data;
                        fInfo.Dynamic = false;
                        fInfo.Substituted = true;
                    }

                    continue;
                }
                //не динамические задаем
                fNode = null;
                // A simple entry is resolved from the root element; when its xpath equals the
                // root's own name, for example xpath 'Document' with root element Document, the
                // root itself is used, since selecting 'Document' from the root would look for a
                // child.
                if (fInfo.nodeComplex == null)
                {
                    if (doc.DocumentElement.Name!=fInfo.xpath)
                        fNode = doc.DocumentElement.SelectSingleNode(fInfo.xpath,nsmgr);
                    else
                        fNode = doc.DocumentElement;
                    // A missing node falls back to listDK: first a substitute (entry Replaced,
                    // listDK holding both its key and a 'Replaced' key), else, for a non-required
                    // entry, the listDK value under its key; otherwise the document is rejected.
                    if (fNode == null)
                    {
                        if ((fInfo.Replaced) && (listDK.ContainsKey(fInfo.key)) && (listDK.ContainsKey("Replaced")))
                        {
                            data = listDK[fInfo.key];
                        }
                        else if ((!fInfo.Required) && (listDK.ContainsKey(fInfo.key)))
                        {
                            data = listDK[fInfo.key];
                        }
                        else
                        {
                            throw new Exception("Не найден элемент '" + fInfo.xpath + "' во входном файле.");
                        }
                    }
                    else
                    {
                        // An Attribute entry whose node lacks the named attribute leaves data
                        // empty, which fails the check below.
                        if (fInfo.nodeType == XmlNodeType.Attribute)
                        {
                            if (fNode.Attributes[fInfo.nameAttr] != null)
                            {
                                data = fNode.Attributes[fInfo.nameAttr].Value.Trim();
                            }
                        }
                        else
                        {
                            data = fNode.InnerText.Trim();
                        }
                        // A substitute wins even when the node exists, replacing the value just
                        // read.
                        if ((fInfo.Replaced) && (listDK.ContainsKey(fInfo.key)) && (listDK.ContainsKey("Replaced")))
                        {
                            data = listDK[fInfo.key];
                        }
                    }
                }
                else
                {
                    // A complex entry is parsed from the root by ic.ParseField unless a substitute
                    // is present; bCErr is passed by reference and kept across entries instead of
                    // being reset for each one.
                    if ((fInfo.Replaced) && (listDK.ContainsKey(fInfo.key)) && (listDK.ContainsKey("Replaced")))
                    {
                        data = listDK[fInfo.key];
                    }
                    else
                    {
                        //оработка комплексных элементов
                        fNode = doc.DocumentElement;
                        string _ff="";
                        data = ic.ParseField(fNode, null, fInfo.nodeComplex, null, null, ref _ff, ref bCErr);
                    }
                }
                // Even a non-required entry must end with a non-empty value.
                if (data.Length <= 0)
                {
                    throw new Exception("Не найдены данные для элемента '" + fInfo.xpath + "' во входном файле.");
                }
                fInfo.data = data;
            }

            // Entries go in first, dynamic ones with the empty data from SetEmptyData, then each
            // listDK key not already taken. Example: A read from doc as '1', dynamic B, listDK
            // {A='9', C='3'} gives listKV {A='1', B='', C='3'}.
            listKV.Clear();
            foreach (FindInfo fInfo in listFindInfo.Values)
            {
                listKV.Add(fInfo.key, fInfo.data);
            }
            foreach (string key in listDK.Keys)
            {
                if (!listKV.ContainsKey(key))
                {
                    listKV.Add(key, listDK[key]);
                }
            }
            return true;
        }

        /// <summary>
        /// Задаем значения элементов поиска (по доступным статическим) при поиску из файла настроек
        /// </summary>
        /// <param name="parentNode">Родительский узел</param>
        public void SetDynamicData(XmlNode parentNode,InputConvert ic)
        {
            // Fills only the dynamic entries, relative to parentNode, and writes each result into
            // listKV. Substitutes and fallbacks come from listKV, which SetFindData filled from
            // the entries and listDK, so SetFindData must run first.
            string data = "";
            XmlNode fNode = null;
            bool bCErr = true;
            ic.nsmgr = this.nsmgr;
            foreach (FindInfo fInfo in listFindInfo.Values)
            {
                // Entries made static by a substitute in SetFindData have Dynamic false and are
                // skipped, so they keep the substituted value.
                if (!fInfo.Dynamic)
                {
                    continue;
                }
                data = "";
                if (fInfo.nodeComplex == null)
                {
                    // Unlike SetFindData there is no root-name case; xpath is always evaluated
                    // relative to parentNode.
                    fNode = parentNode.SelectSingleNode(fInfo.xpath, nsmgr);
                    if (fNode == null)
                    {
                        // For a key that is also an entry key, listKV holds the entry's data as
                        // last written, not the listDK value, since entries were added to listKV
                        // before listDK.
                        if ((fInfo.Replaced) && (listKV.ContainsKey(fInfo.key)) && (listKV.ContainsKey("Replaced")))
                        {
                            data = listKV[fInfo.key];
                        }
                        else if ((!fInfo.Required) && (listKV.ContainsKey(fInfo.key)))
                        {
                            data = listKV[fInfo.key];
                        }
                        else
                        {
                            throw new Exception("Не найден элемент '" + fInfo.xpath + "' во входном файле.");
                        }
                    }
                    else
                    {
                        if (fInfo.nodeType == XmlNodeType.Attribute)
                        {
                            if (fNode.Attributes[fInfo.nameAttr] != null)
                            {
                                data = fNode.Attributes[fInfo.nameAttr].Value.Trim();
                            }
                        }
                        else
                        {
                            data = fNode.InnerText.Trim();
                        }
                        if ((fInfo.Replaced) && (listKV.ContainsKey(fInfo.key)) && (listKV.ContainsKey("Replaced")))
                        {
                            data = listKV[fInfo.key];
                        }
                    }
                }
                else
                {
                    //obработка комплексных элементов
                    fNode = parentNode;
                    string _ff = "";
                    data = ic.ParseField(fNode, null, fInfo.nodeComplex, null, null, ref _ff, ref bCErr);

                }
                if (data.Length <= 0)
                {
                    throw new Exception("Не найдены данные для элемента '" + fInfo.xpath + "' во входном файле.");
                }
                fInfo.data = data;
                // Writing into listKV lets GetDataFromList and exData see the value found under
                // this parentNode; the next call overwrites it.
                listKV[fInfo.key] = data;
            }

        }

        /// <summary>
        /// Получаем данные из настроек
        /// </summary>
        /// <param name="keyValues">Значения для поиска внешних данных в файле</param>
        /// <returns></returns>
        public string GetFileSettings(out string keyValues)
        {
            // Passes findPath and the current listKV to exData.GetValues; keyValues is whatever
            // that call reports.
            return this.exData.GetValues(findPath, listKV, out keyValues);
        }

        /// <summary>
        /// Получаем данные из источника
        /// </summary>
        /// <param name="keys">Значение для поиска данных в файле</param>
        /// <returns></returns>
        public string GetExternalData(string keys)
        {
            string keyValues = "";
            // The keyValues from the lookup are dropped.
            return GetExternalData(keys, out keyValues);
        }
        /// <summary>
        /// Получаем данные из источника
        /// </summary>
        /// <param name="keys">Значение для поиска данных в файле</param>
        /// <param name="keyValues">Значения для поиска внешних данных в файле</param>
        /// <returns></returns>
        public string GetExternalData(string keys, out string keyValues)
        {
            // listKV is asked first; a non-empty value there answers without exData, while an
            // empty one falls through to exData.GetData with keyValues reset.
            string data = GetDataFromList(keys, out keyValues);
            if (data.Length > 0)
            {
                return data;
            }
            keyValues = "";
            return this.exData.GetData(keys, listKV, out keyValues);
        }

        /// <summary>
        /// Получаем данные из источника
        /// </summary>
        /// <param name="keys">Значение для поиска данных в файле</param>
        /// <param name="keyValues">Значения для поиска внешних данных в файле</param>
        /// <returns></returns>
        private string GetDataFromList(string keys, out string keyValues)
        {
            keyValues = "";
            string data = "";
            string[] askKeys ;
            // keys is accepted only if it has no more segments than findPath, each segment but its
            // last equals findPath at the same position, and every segment is a listKV key.
            // Example: findPath 'Region/City/Street', keys 'Region/City', listKV {Region='R1',
            // City='C1'}: keyValues becomes 'R1/C1' and 'C1' is returned.
            string[] curKeys = SourceKey.Split('/');
            askKeys = keys.Split('/');
            if (curKeys.Length < askKeys.Length)
            {
                return "";
            }
            for (int i=0;i<askKeys.Length;i++)
            {
                if ((i!=askKeys.Length-1) && (askKeys[i]!=curKeys[i]))
                {
                    return "";
                }
                else if (!listKV.ContainsKey(askKeys[i]))
                {
                    return "";
                }
                if (keyValues.Length > 0)
                {
                    keyValues += "/";
                }
                keyValues += listKV[askKeys[i]];
            }
            data = listKV[askKeys[askKeys.Length - 1]];
            return data;
        }

        /// <summary>
        /// Есть ли еще динамические настройки для поиска
        /// </summary>
        /// <returns></returns>
        public bool IsDynamicSettings()
        {
            // The last segment of findPath is not examined. Each earlier segment must already be
            // in listKV or this throws; the first that names a dynamic entry gives true, so
            // 'Region/City/Street' with City dynamic returns true after checking Region.
            string[] curKeys = findPath.Split('/');
            for (int j = 0; j < curKeys.Length - 1; j++)
            {
                if (!listKV.ContainsKey(curKeys[j]))
                {
                    throw new Exception("Не найдено значение для поиска '" + curKeys[j] + "'");
                }
                if ((listFindInfo.ContainsKey(curKeys[j])) && ( listFindInfo[curKeys[j]].Dynamic ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Есть ли комплексные данные для поиска
        /// </summary>
        /// <returns></returns>
        public bool IsComplexSettings()
        {
            // True as soon as any entry has a Field node, which only ComplexData elements supply.
            foreach (FindInfo fInfo in listFindInfo.Values)
            {
                if (fInfo.nodeComplex != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Элемент поиска
        /// </summary>
        public class FindInfo
        {
            /// <summary>
            /// Ключ для поиска значения
            /// </summary>
            public string key = "";
            /// <summary>
            /// Необходимость подмены
            /// </summary>
            public bool Replaced = false;
            /// <summary>
            /// Динамический путь
            /// </summary>
            public bool Dynamic = false;
            /// <summary>
            /// Dynamic entry made static by the current document's substitute
            /// </summary>
            public bool Substituted = false;
            /// <summary>
            /// Тип узла (элемент или атрибут)
            /// </summary>
            public XmlNodeType nodeType = XmlNodeType.Attribute;
            /// <summary>
            /// Путь к данным в элементе
            /// </summary>
            public string xpath = "";
            /// <summary>
            /// Наименование атрибута
            /// </summary>
            public string nameAttr = "";
            /// <summary>
            /// Данные
            /// </summary>
            public string data = "";
            /// <summary>
            /// Необходимость обработки отсутствующего элемента (или выдачи ошибки)
            /// </summary>
            public bool Required = true;
            /// <summary>
            /// Комплексные данные
            /// </summary>
            public XmlNode nodeComplex = null;

            /// <summary>
            /// Defaults: type Attribute, Required on, Replaced and Dynamic off, no complex node.
            /// </summary>
            public FindInfo() { }
            /// <summary>
            /// Конструктор копирования
            /// </summary>
            /// <param name="f"></param>
            public FindInfo(FindInfo f)
            {
                // nodeComplex is assigned by reference, so the copy and f point at the same Field
                // node.
                this.key = f.key;
                this.nodeType = f.nodeType;
                this.xpath = f.xpath;
                this.nameAttr = f.nameAttr;
                this.data = f.data;
                this.Required = f.Required;
                this.Replaced = f.Replaced;
                this.Dynamic = f.Dynamic;
                this.nodeComplex = f.nodeComplex;
            }
        }
    }

}
