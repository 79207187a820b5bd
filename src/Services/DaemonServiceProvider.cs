using System;
using System.Collections.Generic;

using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Поставщик сервисов приложения для демонов; задается при старте хоста
    /// </summary>
    public static class DaemonServiceProvider
    {
        public static IServiceProvider ServiceProvider { get; set; }

        public static T GetRequiredService<T>() => ServiceProvider.GetRequiredService<T>();

        public static IEnumerable<T> GetServices<T>() => ServiceProvider.GetServices<T>();
    }
}
