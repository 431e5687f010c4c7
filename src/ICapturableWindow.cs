using System.Collections.Generic;
using System.Threading.Tasks;

namespace utilities
{
    /// <summary>
    /// The application's main window, handed in by the application, that captures its own screens per culture.
    /// </summary>
    public interface ICapturableWindow
    {
        bool Activate();

        Task CaptureAllCulturesScreens(string viewName);

        Task CaptureScreensByCultures(string viewName, List<string> cultures);
    }
}
