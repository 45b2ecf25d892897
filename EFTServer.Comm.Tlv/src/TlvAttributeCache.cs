/*
 * Memoizes reflection lookups of TlvAttribute on types and their public properties, keyed by the
 * type's full name, each cache behind its own lock so the two fill independently. Callers receive
 * the cached list itself, so all of them share one instance per type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EFTServer.Comm.Tlv
{
    public static class TlvAttributeCache
    {
        private static readonly object TcacheLock = new object();
        private static readonly Dictionary<string, List<TlvAttribute>> Tcache;

        private static readonly object PcacheLock = new object();

        private static readonly Dictionary<string, List<Tuple<PropertyInfo, TlvAttribute[]>>> Pcache;

        static TlvAttributeCache()
        {
            lock (TcacheLock)
            {
                Tcache = new Dictionary<string, List<TlvAttribute>>();
            }

            lock (PcacheLock)
            {
                Pcache = new Dictionary<string, List<Tuple<PropertyInfo, TlvAttribute[]>>>();
            }
        }

        public static List<TlvAttribute> GetAttributes(Type t)
        {
            lock (TcacheLock)
            {
                var key = t.FullName ?? "";
                // Lookup and insert share one lock, so two threads cannot both add the same key
                // and make Add throw.
                if (Tcache.ContainsKey(key)) return Tcache[key];

                // Inherited attributes are included because the second argument is true.
                var attributes = t.GetCustomAttributes(typeof(TlvAttribute), true).Cast<TlvAttribute>().ToList();
                Tcache.Add(key, attributes);

                return attributes;
            }
        }

        public static List<Tuple<PropertyInfo, TlvAttribute[]>> GetPropertiesAndAttributes(Type t)
        {
            lock (PcacheLock)
            {
                var key = t.FullName ?? "";
                if (Pcache.ContainsKey(key)) return Pcache[key];

                var p = new List<Tuple<PropertyInfo, TlvAttribute[]>>();
                // Every public property is listed, with an empty array when it has no
                // TlvAttribute.
                foreach (var prop in t.GetProperties())
                {
                    var att = prop.GetCustomAttributes(typeof(TlvAttribute), true).Cast<TlvAttribute>().ToArray();
                    p.Add(Tuple.Create(prop, att));
                }

                Pcache.Add(key, p);

                return p;
            }
        }
    }
}
