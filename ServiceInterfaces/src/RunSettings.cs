using System;

namespace ServiceInterfaces
{
    /// <summary>
    /// Вспомогательный класс для передачи параметров расписания
    /// </summary>
    [Serializable]
    public class RunSettings
    {
        //------- параметры расписания прогрузки
        // Автоматический запуск
        public bool IsAutomaticRun;

        // Запускать по расписанию
        public bool IsScheduleRun;
        
        // Интервал, с
        public int interval;
        
        // Диапазон по времени
        public DateTime startTime = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue marks a time bound that has not been set.
        /// </summary>
        public DateTime endTime = DateTime.MinValue;
        //-----------------------------------

        public RunSettings()
        {
        }

        /// <summary>
        /// Copies field by field; any new field must be added here too, or copies silently lose it.
        /// </summary>
        public RunSettings(RunSettings e)
        {
            IsAutomaticRun = e.IsAutomaticRun;
            IsScheduleRun = e.IsScheduleRun;
            startTime = e.startTime;
            endTime = e.endTime;
            interval = e.interval;
        }
    }
}
