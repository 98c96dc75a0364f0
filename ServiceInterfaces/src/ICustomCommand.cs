namespace ServiceInterfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// Lets a module supply its own dialog and buttons for the host window and report the command
    /// to perform.
    /// </summary>
    public interface ICustomCommand
    {
        event EventCustomCommand onEventCustomCommand;

        event EventEnabledButtons onEventEnabledButtons;

        // Вызов кастомного окна (диалога) для управления обработкой
        // Параметры:
        //   parentWindow = родительское окно для диалога == RadForm1
        //   info - обьект обработки == OCDataProcessing
        // Возврат - команда, которая должна быть выполнена
        int GetCustomCommand(object parentWindow, object info);

        // Установить выполняемую команду в модуле (если не работает обработчик событий) 
        //   command - команда == ServiceInterfaces.DPServiceCommand
        void SetCustomCommand(int command);

        // Список кнопок для RadForm1:
        // Параметры:
        //   listButtons - коллекция объектов RadButtonElement
        void GetCustomButtons(List<object> listButtons);
    }
}
