namespace BribeRo
{
    /// <summary>
    /// Holds one id for the whole process in a static field, so every CheckBoxId value shares it
    /// and any writer replaces the value for all readers.
    /// </summary>
    public struct CheckBoxId
    {
        /// <summary>
        /// Starts empty, so readers must treat an empty string as no check box chosen yet.
        /// </summary>
        public static string checkBoxId = string.Empty;
    }
    /// <summary>
    /// Тип экспорта при использовании Direct Import
    /// </summary>
    enum ExportType
    {
        /// <summary>
        /// Обычный экспорт
        /// </summary>
        Export,
        /// <summary>
        /// Ссылка на файл
        /// </summary>
        Link,
        /// <summary>
        /// Ссылка на файл и активация ночного режима в проекте
        /// </summary>
        Night,
        /// <summary>
        /// Синхронизация коллизий
        /// </summary>
        Clashes,
        /// <summary>
        /// Синхронизация маркеров и комментариев
        /// </summary>
        Markers,
        /// <summary>
        /// Импорт файлов
        /// </summary>
        MultiImport,
        /// <summary>
        /// Планировщик соновной вкладки
        /// </summary>
        MultiScheduler,
        /// <summary>
        /// Окно выбора действия для планировщика
        /// </summary>
        SchedulerPopup,
        /// <summary>
        /// Окно отображающее процесс выполнения
        /// </summary>
        SchedulerProgress
    }

    /// <summary>
    /// Состояние Direct Import
    /// </summary>
    enum DirectImportState
    {
        /// <summary>
        /// Свободен (ничего не выполняется)
        /// </summary>
        Idle,
        /// <summary>
        /// Выполняеться обычный экспорт
        /// </summary>
        RegularExport,
        /// <summary>
        /// Выполняеться планируемый экспорт
        /// </summary>
        ScheduledExport
    }
}
