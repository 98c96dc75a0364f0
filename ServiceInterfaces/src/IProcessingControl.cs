/*
 * A hosted service's control contract. It reports its name, display name, description, settings
 * name and TCP port. It is initialised from XML, then run and closed. It reports text, icon state
 * and stop checks through events. It can also start remoting or processing, build its
 * OCServiceBase, and list its settings editor pages.
 */
namespace ServiceInterfaces
{
    using System.Collections.Generic;
    using System.Xml;

    public interface IProcessingControl
    {
        event EventSetText onEventSetText;

        // Изменить иконку
        event EventSetIcon onEventSetIcon;

        // true - остановить обработку
        event EventBreakService onEventBreakService;

        string GetServiceName();
        string GetDisplayName();
        string GetDescription();
        string GetSettingsName();
        int GetTcpPort();

        /// <summary>
        /// Init reports its result as int, while Run uses uint.
        /// </summary>
        int Init(XmlDocument doc, out string errMessage);
        uint Run(out string errMessage);
        void Close();

        // Запустить .Net Remoting
        void StartRemoting();
        // Запустить обработку
        void StartProcessing();

        OCServiceBase ServiceFactory();

        // Получить элементы для редактирования
        List<IMultiEditSettings> GetEditSettings(out string errMessage);
    }
}
