/*
 * Relays navigation paths from callers to subscribers of the shared instance's event.
 */
using System;

namespace LanteTra.Services
{
    public class NavigationService
    {
        public static NavigationService Shared { get; } = new NavigationService();

        public event EventHandler<string>? NavigationRequested;

        public void RequestNavigation(string path)
        {
            // Without subscribers the request is silently dropped.
            NavigationRequested?.Invoke(this, path);
        }
    }
}
