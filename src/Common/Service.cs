/*
 * Base for hosted services: built from settings, initialized asynchronously (by default finishing
 * at once), then given abstract hooks to configure services, prepare before running and list
 * required types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melmedex.Tools.Common
{
    public abstract class Service
    {
        protected Service(ServiceSettings settings)
        {
        }

        public virtual Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public abstract void ConfigureServices(object context);

        public abstract void BeforeRun(object context);

        public abstract IEnumerable<Type> GetServicesRequired();
    }
}
