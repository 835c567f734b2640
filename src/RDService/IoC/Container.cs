using System;
using System.Collections.Concurrent;

namespace QuasaVo.RDService.IoC
{
    /// <summary>
    /// The process-wide registry of the services that classes created by the web server ask for.
    /// </summary>
    internal sealed class Container
    {
        private readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public static Container Instance { get; } = new Container();

        public void Register(Type type, object instance)
        {
            _instances[type] = instance;
        }

        public object GetInstance(Type type)
        {
            if (!_instances.TryGetValue(type, out var instance))
            {
                throw new InvalidOperationException($"{type.Name} is not registered");
            }
            return instance;
        }
    }
}
