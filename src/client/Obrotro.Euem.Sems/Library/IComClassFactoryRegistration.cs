/*
 * Declares registering an object as a COM class factory and later unregistering it.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    internal interface IComClassFactoryRegistration  {
        void RegisterFactoryWithCom(Object instance);
        void UnregisterFactoryFromCom();
    }
}
