namespace ServiceInterfaces
{
    using System.Xml;

    public delegate void EventSetLog(string text, string textError, object color);
    public delegate void EventEnabledButtons(object info);
    public delegate void EventCustomCommand(object info);
    /// <summary>
    /// Returns true when processing should stop.
    /// </summary>
    public delegate bool EventBreakService(object info);
    public delegate void EventSetText(int id, string text, string textError, object color);
    public delegate void EventSetProgress(int id, int max, int cur);
    public delegate void EventSetIcon(int id, string text, DPStateProcessing state);
    public delegate void EventStopService(object info);
    public delegate void EventStartService(object info);

    /// <summary>
    /// Icon states sent through EventSetIcon.
    /// </summary>
    public enum DPStateProcessing
    {
        None = 1,       // Нет
        Started = 2,    // Запущена
        Processed = 3,  // Обрабатывается
        SuccessDll = 4, // На прошлом запуске не произошло ошибки (DLL)
        SuccessAll = 5, // На прошлом запуске не произошло ошибки (весь сервис)
        FailedDll = 6,  // На прошлом запуске произошла фатальная ошибка (DLL)
        FailedAll = 7,  // На прошлом запуске произошла фатальная ошибка (весь сервис)
        Stopped = 8,    // Остановлена
        Error = 9,      // Ошибка
        Unknown = 0,
        Running = 10,
        OK = 11,
        Ended = 12,
        EndedWithErrors = 13,
        ErrorConnect = 14,
        Stop = 15,
        ErrorSave = 16,
        Disconnect = 17,
        Save = 18,
        Processing = 19,
        EndProgramm = 20
    }
    // Тип сообщения, передаваемый как id в EventSetText
    public enum TypeMessage
    {
        TM_AddLog = 1       // Добавить в журнал
    }
    // Команда в модуле
    public enum DPServiceCommand
    {
        None = 128,         // Нет
        StartApp = 200,     // Запустить программу
        StopApp = 201,      // Остановить программу
        Processing = 202,   // Запустить обработку
        Init = 203          // Инициализация модулей
    }
    // Тип обработки
    public enum DPProcessingType
    {
        Test = 1,           // Только тестирование
        Txt = 2,            // ЗУ->Txt
        TxtXml = 3,         // Txt->Xml
        Normal = 4,
        Swipe = 5
    }
    // Тип ошибки в обработке
    public enum DPErrorType
    {
        None = 0,           // Нет
        NonCritical = 1,    // Error - Не критич. (На прошлом запуске произошла ошибка)
        Input = 2,          // ErrorInput - На входе (Ошибка при запуске программы)
        Critical = 3        // ErrorCritical - Критическая ошибка
    }
    // Обработка ошибки в обработке
    public enum DPErrorProcessing
    {
        Test = 1,           // Только тестирование
        None = 1,           // Нет обработки
        ExitError = 2,      // Выход с ошибкой
        CriticalError = 3   // Критическая ошибка
    }
}
