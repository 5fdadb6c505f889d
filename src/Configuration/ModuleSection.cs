/*
 * Reads the "siteHostUrlPrepender" configuration section once and caches it; its Disable flag
 * switches off both rewrite handlers.
 */
using System.Configuration;

namespace Dorvatix.SiteHostUrls.Configuration
{
    public class ModuleSection : ConfigurationSection
    {
        private static ModuleSection _configuration;

        public static ModuleSection Configuration
        {
            get
            {
                if (_configuration == null)
                {
                    // A missing section, or one of another type, yields a default instance, so
                    // callers never get null.
                    _configuration = ConfigurationManager.GetSection("siteHostUrlPrepender") as ModuleSection ?? new ModuleSection();
                }

                return _configuration;
            }
        }
        [ConfigurationProperty("disable", IsRequired = false)]
        public virtual bool Disable
        {
            get
            {
                return (bool)base["disable"];
            }
        }
    }
}
