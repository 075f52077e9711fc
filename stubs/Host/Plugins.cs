// Stand-in for the host's service container and plug-in start: registrations, constructor
// injection by reflection, and the [Plugin] classes of an assembly built through the container.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Oblatix.ManicTime.Shared.Ioc;

namespace Oblatix.ManicTime.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDir();
    }

    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        private readonly string _dataDir;

        public GlobalAppSettingsSnapshot(string dataDir)
        {
            _dataDir = dataDir;
        }

        public string DataDir()
        {
            return _dataDir;
        }
    }
}

namespace Oblatix.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
        void RegisterInstance<T>();
        void RegisterInstance<TImplementation, TService>() where TImplementation : TService;
    }
}

namespace Oblatix.ManicTime.Common.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>(params ConstructorParameter[] parameters);
    }

    /// <summary>
    /// A value that Build passes to the constructor parameter of its type.
    /// </summary>
    public class ConstructorParameter
    {
        public object Value { get; private set; }

        public static ConstructorParameter Create(object value)
        {
            return new ConstructorParameter { Value = value };
        }
    }
}

namespace Oblatix.ManicTime.Shared.Ioc
{
    using Oblatix.ManicTime.Common.ObjectBuilding;
    using Oblatix.ManicTime.Shared.Plugins;

    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public class ServiceContainer : IServiceRegistry, IServiceLocator, IObjectBuilder
    {
        private readonly Dictionary<Type, List<object>> _instances = new Dictionary<Type, List<object>>();

        public ServiceContainer()
        {
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IServiceLocator>(this);
            RegisterInstance<IObjectBuilder>(this);
        }

        /// <summary>
        /// T is built through the container when it is first asked for, once.
        /// </summary>
        public void RegisterInstance<T>()
        {
            RegisterInstance<T, T>();
        }

        public void RegisterInstance<TImplementation, TService>() where TImplementation : TService
        {
            Add(typeof(TService), new Lazy<object>(() => Build(typeof(TImplementation))));
        }

        public IEnumerable<Type> RegisteredTypes
        {
            get { lock (_instances) return _instances.Keys.ToArray(); }
        }

        public T GetInstance<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public T Build<T>(params ConstructorParameter[] parameters)
        {
            return (T)Build(typeof(T), parameters.Select(p => p.Value).ToArray());
        }

        public IEnumerable<object> GetAllInstances(Type type)
        {
            List<object> instances;
            lock (_instances)
                instances = _instances.TryGetValue(type, out instances) ? instances.ToList() : new List<object>();
            return instances.Select(Unwrap).ToArray();
        }

        private static object Unwrap(object instance)
        {
            var lazy = instance as Lazy<object>;
            return lazy == null ? instance : lazy.Value;
        }

        public void RegisterInstance<T>(T instance)
        {
            Add(typeof(T), instance);
        }

        private void Add(Type type, object instance)
        {
            lock (_instances)
            {
                List<object> instances;
                if (!_instances.TryGetValue(type, out instances))
                    _instances[type] = instances = new List<object>();
                instances.Add(instance);
            }
        }

        public IEnumerable<T> GetAllInstances<T>()
        {
            return GetAllInstances(typeof(T)).Cast<T>().ToArray();
        }

        public object Resolve(Type type)
        {
            object instance = null;
            lock (_instances)
            {
                List<object> instances;
                if (_instances.TryGetValue(type, out instances))
                    instance = instances.Last();
            }
            if (instance != null)
                return Unwrap(instance);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            {
                return GetType().GetMethod(nameof(MakeFactory), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(this, null);
            }
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException("Nothing is registered for " + type.FullName);
            return Build(type);
        }

        /// <summary>
        /// Calls the constructor with the most parameters; a parameter takes the first extra value
        /// of its type, else what the container resolves for it.
        /// </summary>
        public object Build(Type type, params object[] extras)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters()
                .Select(p => extras.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? Resolve(p.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }

        private Func<T> MakeFactory<T>()
        {
            return () => (T)Resolve(typeof(T));
        }
    }
}

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(Assembly assembly, string contentDir)
        {
            Assembly = assembly;
            AssemblyDir = Path.GetDirectoryName(assembly.Location);
            ContentDir = contentDir;
            Spec = new PluginSpec(assembly.GetName().Name);
        }

        public PluginSpec Spec { get; private set; }

        public Assembly Assembly { get; private set; }
        public string AssemblyDir { get; private set; }
        public string ContentDir { get; private set; }
    }

    public class PluginManager
    {
        private readonly ServiceContainer _container;
        private readonly IGlobalAppSettingsSnapshot _settings;

        public PluginManager(ServiceContainer container, IGlobalAppSettingsSnapshot settings)
        {
            _container = container;
            _settings = settings;
        }

        /// <summary>
        /// Builds each public [Plugin] class of the assembly through the container, with the
        /// assembly's own context; its content folder lies under the data folder.
        /// </summary>
        public object[] Load(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            var context = new PluginContext(assembly, Path.Combine(_settings.DataDir(), "PluginContent", assembly.GetName().Name));
            return LoadableTypes(assembly)
                .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.IsDefined(typeof(PluginAttribute), false))
                .Select(t => _container.Build(t, context))
                .ToArray();
        }

        /// <summary>
        /// A type whose base can't be loaded here (a WPF view under Mono) is passed over.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
