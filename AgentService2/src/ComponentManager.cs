using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentService2
{
    /// <summary>
    /// A script that a task, or the agentscript command, names.
    /// </summary>
    public interface IAgentScript
    {
        void Run(string parameters);
    }

    /// <summary>
    /// A part of the agent that runs alongside it and is shut down with it.
    /// </summary>
    public interface IServiceModule
    {
        bool IsRunning { get; }
        void Shutdown();
    }

    /// <summary>
    /// Finds the agent's implementation of T by name: IAgentScript and "Restart" give
    /// AgentScriptRestart. Each one is created once, on its first Find.
    /// </summary>
    public static class ComponentManager<T> where T : class
    {
        private static readonly Dictionary<string, T> created = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public static T Find(string name)
        {
            lock (created)
            {
                T component;
                if (!created.TryGetValue(name, out component))
                {
                    var typeName = typeof(T).Name.Substring(1) + name;
                    var type = typeof(T).Assembly.GetTypes().FirstOrDefault(t =>
                        typeof(T).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
                    if (type == null)
                    {
                        throw new ArgumentException("No " + typeof(T).Name + " named " + name, "name");
                    }

                    component = (T)Activator.CreateInstance(type);
                    created[name] = component;
                }

                return component;
            }
        }

        public static IEnumerable<T> AllCreated
        {
            get
            {
                lock (created)
                {
                    return created.Values.ToArray();
                }
            }
        }

        public static void DisposeInstance()
        {
            lock (created)
            {
                foreach (var component in created.Values.OfType<IDisposable>())
                {
                    component.Dispose();
                }
                created.Clear();
            }
        }
    }
}
