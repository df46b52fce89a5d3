// Stand-in for COM's class factory registration, which does not exist here: the registered object is
// kept under its class id, and a client in the process gets it with CreateInstance, as it would with
// CoCreateInstance; unregistering withdraws it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Registers an object under the class id of its type.
    /// </summary>
    internal class ComClassFactoryRegistration : IComClassFactoryRegistration
    {
        /// <summary>
        /// REGDB_E_CLASSNOTREG: no object is registered for the class id.
        /// </summary>
        public const int ClassNotRegistered = unchecked((int)0x80040154);

        private static readonly Dictionary<Guid, object> registeredObjects = new Dictionary<Guid, object>();

        private Guid registeredClassId = Guid.Empty;

        /// <summary>
        /// Gets the object registered for the class id, as CoCreateInstance would.
        /// </summary>
        /// <param name="classId">The class id.</param>
        /// <exception cref="COMException">No object is registered for the class id.</exception>
        public static object CreateInstance(Guid classId)
        {
            lock (registeredObjects)
            {
                object instance;
                if (!registeredObjects.TryGetValue(classId, out instance))
                {
                    throw new COMException("Class not registered", ClassNotRegistered);
                }
                // Every caller gets the one registered object, while CoCreateInstance asks the
                // class factory for an object, which may be new each time.
                return instance;
            }
        }

        public void RegisterFactoryWithCom(Object instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            lock (registeredObjects)
            {
                this.registeredClassId = instance.GetType().GUID;
                registeredObjects[this.registeredClassId] = instance;
            }
        }

        public void UnregisterFactoryFromCom()
        {
            lock (registeredObjects)
            {
                registeredObjects.Remove(this.registeredClassId);
            }
        }
    }
}
