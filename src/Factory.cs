/*
 * Creates any subtype of T by letting Activator pick a Tderived constructor that matches the given
 * arguments at run time.
 */
using System;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class Factory<T>
    {
        private Factory()
        {
        }
        static public T Create<Tderived>(params object[] args)
            where Tderived : T
        {
            Type typeToConstruct = typeof(Tderived);
            return (T)Activator.CreateInstance(typeToConstruct, args);
        }
    }
}
