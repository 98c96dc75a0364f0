using System.Xml;

namespace ServiceInterfaces
{
    /// <summary>
    /// Класс для работы с XML-документами
    /// Но нужно помнить, что работа ведется только с XPATH.
    /// Для пространства имен пока что жесткий параметр.
    /// </summary>

    public class XmlFileData
    {
        /// <summary>
        /// Если документ пустой, то заменить отчетный на входной
        /// </summary>
        public bool IsReplaceDoc = false;

        public bool IsLoadedHeader;
        public string fileName = "";
        public XmlDocument doc = new XmlDocument();
        /// <summary>
        /// Stays null until the consumer creates it for the loaded document's name table.
        /// </summary>
        public XmlNamespaceManager nsmgr;

        public object data;

        /// <summary>
        /// Never set or read here; its meaning comes from the caller.
        /// </summary>
        public int count;

        //  Начальный путь для выборки элементов. Обнуляется после завершения обработки документа.
        public string xpathParent = "";

    }
}
