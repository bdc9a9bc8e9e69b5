/*
 * Finds each type in one or more assemblies that lists T among its interfaces, creates it and
 * stores it under the name its GetProcessName returns. Lookups go by that name, and GetAll and
 * GetKeys return copies of the stored values and names.
 */
namespace Registry
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using ProcessNames;

    internal class ProcessorRegistry<T, S> where T : IProcessNameProvider<S>
    {
        private readonly Dictionary<S, T> processors;

        /**
         * Initializes the registry and registers all implementations of T
         * in the specified assembly.
         */
        internal ProcessorRegistry(Assembly assembly)
        {
            processors = new Dictionary<S, T>();
            Type[] types = assembly.GetTypes();

            foreach (Type t in types)
            {
                // Only types naming T among their interfaces are taken, and each must be creatable
                // by Activator or construction throws.
                if (Array.IndexOf(t.GetInterfaces(), typeof(T)) == -1)
                {
                    continue;
                }

                T Processor = (T) Activator.CreateInstance(t);
                // The public GetProcessName is tried first, then the interface's own method, which
                // also reaches an explicit implementation.
                MethodInfo NameProvider = t.GetMethod("GetProcessName") ??
                                          typeof(IProcessNameProvider<S>).GetMethod("GetProcessName");
                S ProcessName = (S) NameProvider.Invoke(Processor, null);
                // Add throws ArgumentException on a duplicate name, so two implementations
                // reporting the same name make construction fail.
                processors.Add(ProcessName, Processor);
            }
        }

        /**
         * Initializes the registry and registers all implementations of T
         * in the specified assemblies.
         */
        internal ProcessorRegistry(IEnumerable<Assembly> assemblies)
        {
            processors = new Dictionary<S, T>();

            foreach (Assembly asm in assemblies)
            {
                Type[] types = asm.GetTypes();

                foreach (Type t in types)
                {
                    if (Array.IndexOf(t.GetInterfaces(), typeof(T)) == -1)
                    {
                        continue;
                    }

                    T Processor = (T) Activator.CreateInstance(t);
                    MethodInfo NameProvider = t.GetMethod("GetProcessName") ??
                                              typeof(IProcessNameProvider<S>).GetMethod("GetProcessName");
                    S ProcessName = (S) NameProvider.Invoke(Processor, null);

                    // Duplicates are skipped, so the first assembly in enumeration order keeps the
                    // name.
                    if (!processors.ContainsKey(ProcessName))
                        processors.Add(ProcessName, Processor);
                }
            }
        }

        /**
         * Returns the registered instance corresponding to the specified
         * process name.
         *
         * @param processorName name of the registered instance that
         * should be returned
         * @return the instance corresponding to the specified processorName
         * with a default value if none was found
         */
        internal T Get(S processorName)
        {
            // Returns default(T), null for reference types, when nothing is registered;
            // ContainsKey throws for a null key.
            return processors.ContainsKey(processorName) ? processors[processorName] : default(T);
        }

        /**
         * Returns a list of all registered instances
         *
         * @return all the registered instances
         */
        internal List<T> GetAll()
        {
            // Each call builds a new list, so callers can change it without touching the registry;
            // order follows the dictionary and is not guaranteed.
            List<T> results = new List<T>(processors.Values.Count);

            foreach (T Impl in processors.Values)
            {
                results.Add(Impl);
            }

            return results;
        }

        /**
         * Returns a list of the process names for each registered
         * instance
         *
         * @return the process names for all registered instances
         */
        internal List<S> GetKeys()
        {
            List<S> results = new List<S>(processors.Keys.Count);

            foreach (S key in processors.Keys)
            {
                results.Add(key);
            }

            return results;
        }
    }
}
