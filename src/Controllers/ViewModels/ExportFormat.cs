namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Формат файла для экспорта
    /// </summary>
    public enum ExportFormat
    {
        /// <summary>
        /// Excel
        /// </summary>
        Csv,

        /// <summary>
        /// PDF
        /// </summary>
        Pdf

    }
}
