using Avalonia.Controls.ApplicationLifetimes;
using LanteTra.Interfaces;

namespace LanteTra.Services
{
    /// <summary>
    /// Desktop implementation of IAppControlService.
    /// Exits the application via IClassicDesktopStyleApplicationLifetime.Shutdown().
    /// </summary>
    public class AppControlServiceDesktop : IAppControlService
    {
        /// <summary>
        /// Shuts down the desktop application by signaling the Avalonia
        /// lifetime to shut down.
        /// </summary>
        public void Exit()
        {
            var appLifetime = Avalonia.Application.Current?.ApplicationLifetime;

            if (appLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                // Exit code 0 in every path, including the process-level fallback.
                desktopLifetime.Shutdown(0);
            }
            else if (appLifetime is IControlledApplicationLifetime controlledLifetime)
            {
                // Covers other lifetimes that still let Avalonia run its normal shutdown sequence.
                controlledLifetime.Shutdown(0);
            }
            else
            {
                // Fallback for lifetimes that cannot be shut down through Avalonia.
                System.Environment.Exit(0);
            }
        }
    }
}
