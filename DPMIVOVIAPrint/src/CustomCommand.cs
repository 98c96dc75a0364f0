namespace DP_MIVOVIAPrint
{
    /// <summary>
    /// Commands of the operator's dialog, sent back as the window's custom-command codes (128 is
    /// "none" there; 200, 202 and 203 are the service's own).
    /// </summary>
    public enum CustomCommand
    {
        IDNOOP = 128,
        EVENT_COMMAND_1 = 129,  // Повторить
        EVENT_COMMAND_2 = 130,  // Пропустить
        EVENT_COMMAND_3 = 131,  // Добавить остальные в новое задание
        EVENT_COMMAND_4 = 132,  // Прервать
        EVENT_COMMAND_5 = 133   // Пауза
    }

    /// <summary>Return codes of Init and Run, as the other modules use them.</summary>
    public enum ServiceErrors : uint
    {
        NO_ERRORS = 0,
        PROCESSING_ERROR = 9008,
        END_PROCESSING_ERROR = 9009,
        SETTINGS_ERROR = 9020
    }
}
