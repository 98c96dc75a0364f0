using System.Xml;

namespace ServiceInterfaces
{
    /// <summary>
    /// Вспомогательный класс. Объекта для обработки входного документа
    /// </summary>
    public class DPProcessingInfo
    {
        /// <summary>
        /// Plugin instance created from nameDll and nameClass; null until loaded.
        /// </summary>
        public IDataProcessing dll;

        public string title = "";
        public string nameDll = "";
        public string nameClass = "";
        public bool autoRun = true;

        public string uid = "";
        /// <summary>
        /// Links this module to the module whose uid matches, forming a processing tree.
        /// </summary>
        public string uidParent = "";
        public XmlNode parentNode;

        // Файл параметров для модуля
        public XmlDocument docSettings;
    }

}
