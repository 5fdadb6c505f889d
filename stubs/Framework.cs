/*
 * Stand-in for EPiServer CMS, which no registry serves: the "episerver.framework" configuration
 * section with its host mapping, the site id, and the engine that runs initialization modules.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
            Dependency = dependency;
        }

        public Type Dependency { get; private set; }
    }
}

namespace EPiServer.Framework.Configuration
{
    public class EPiServerFrameworkSection : ConfigurationSection
    {
        public static EPiServerFrameworkSection Instance
        {
            get { return (EPiServerFrameworkSection)ConfigurationManager.GetSection("episerver.framework"); }
        }

        [ConfigurationProperty("siteHostMapping")]
        public SiteHostMappingCollection SiteHostMapping
        {
            get { return (SiteHostMappingCollection)base["siteHostMapping"]; }
        }
    }

    public class SiteHostMappingCollection : ConfigurationElementCollection
    {
        public SiteHostMappingCollection()
        {
            AddElementName = "siteHosts";
        }

        public HostNameCollection Get(string siteId)
        {
            return (HostNameCollection)BaseGet(siteId);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HostNameCollection();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((HostNameCollection)element).SiteId;
        }
    }

    public class HostNameCollection : ConfigurationElementCollection
    {
        [ConfigurationProperty("siteId", IsRequired = true)]
        public string SiteId
        {
            get { return (string)base["siteId"]; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HostNameElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((HostNameElement)element).Name;
        }
    }

    public class HostNameElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string)base["name"]; }
        }

        [ConfigurationProperty("language", DefaultValue = "")]
        public string Language
        {
            get { return (string)base["language"]; }
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Preload(string[] parameters);
        void Uninitialize(InitializationEngine context);
    }

    public class SiteMappingConfiguration
    {
        private static readonly SiteMappingConfiguration _instance = new SiteMappingConfiguration();

        public static SiteMappingConfiguration Instance
        {
            get { return _instance; }
        }

        /// <summary>The current site's id, from the appSettings key "siteId".</summary>
        public string SiteId
        {
            get { return ConfigurationManager.AppSettings["siteId"]; }
        }
    }

    public class InitializationEngine
    {
        /// <summary>
        /// Initializes every IInitializableModule in the application's assemblies that reference
        /// this one, each after the modules it depends on.
        /// </summary>
        public void Initialize()
        {
            string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");
            string self = typeof(InitializationEngine).Assembly.GetName().Name;
            var ordered = new List<Type>();
            foreach (Type type in Directory.GetFiles(bin, "*.dll")
                .Select(Assembly.LoadFrom)
                .Where(a => a.GetName().Name == self || a.GetReferencedAssemblies().Any(r => r.Name == self))
                .SelectMany(a => a.GetTypes()))
            {
                AddWithDependencies(type, ordered);
            }

            foreach (Type type in ordered)
                ((IInitializableModule)Activator.CreateInstance(type, true)).Initialize(this);
        }

        private static void AddWithDependencies(Type type, List<Type> ordered)
        {
            // This stub takes every concrete class that implements IInitializableModule; EPiServer
            // itself initializes only classes marked with its InitializableModule attribute, or
            // with ModuleDependency, which derives from it.
            if (ordered.Contains(type) || !type.IsClass || type.IsAbstract || !typeof(IInitializableModule).IsAssignableFrom(type))
                return;
            foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), true))
                AddWithDependencies(dependency.Dependency, ordered);
            ordered.Add(type);
        }
    }
}
