/*
 * A data-processing module that reports text and progress through events, asks its host through
 * onEventBreakService whether to stop, runs with named parameters, and exposes an editor for its
 * settings.
 */
namespace ServiceInterfaces
{
    using System.Collections.Generic;
    using System.Xml;

    public interface IDataProcessing
    {
        event EventSetText onEventSetText;

        // Изменить %
        event EventSetProgress onEventSetProgress;

        // true - остановить обработку
        event EventBreakService onEventBreakService;

        /// <summary>
        /// Unlike Init, Run is given the settings document again along with the parameters.
        /// </summary>
        uint Run(Dictionary<string, object> listParameters, XmlDocument docSettings, out string errMessage);
        uint Init(XmlDocument docSettings, out string errMessage);

        // Получить элементы для редактирования
        IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage);
    }
}
