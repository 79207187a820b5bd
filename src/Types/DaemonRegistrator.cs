/*
 * Serves as a base module through which a library registers its daemon types. Subclasses supply
 * the type list, and service configuration wraps that list in one TypeCollection singleton.
 */
using System.Collections.Generic;

using Briraria.Platform.Hosting.Module;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Types
{
    public abstract class DaemonRegistrator: IModule
    {
        public abstract IEnumerable<TypeInfo> GetTypeCollection();

        /// <summary>
        /// Does nothing by default; subclasses can override it to add to the application pipeline.
        /// </summary>
        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            // GetTypeCollection is called once here, and TypeCollection keeps the reference it was
            // given.
            var typeCollection = new TypeCollection(GetTypeCollection());
            services.AddSingleton(typeCollection);
        }
    }
}
