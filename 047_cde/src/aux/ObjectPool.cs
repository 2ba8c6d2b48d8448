/*
 * Gives each closed TType a lazily created Unity ObjectPool that builds instances with new
 * TType(). Get hands out an instance and a PooledObject whose disposal returns the instance to the
 * pool without resetting it.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace aux
{
    public static class ObjectPool<TType> where TType : class, new()
    {
        static UnityEngine.Pool.ObjectPool<TType> _pool;
        static UnityEngine.Pool.ObjectPool<TType> GetPool =>
            _pool ??= new UnityEngine.Pool.ObjectPool<TType>(CreateObject);

        static TType CreateObject() => new TType();

        public static UnityEngine.Pool.PooledObject<TType> Get(out TType type)
        {
            return GetPool.Get(out type);
        }
    }
}
