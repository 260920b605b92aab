/*
 * Keeps a process-wide map from a native object pointer, keyed by its IntPtr value, to the
 * ManagedProxy serving it. Adding a pointer that is already present keeps the first proxy,
 * removing an absent one does nothing, and lookup returns null when the pointer is missing. The
 * map is a plain static Dictionary with no locking.
 */
using System;
using System.Collections.Generic;

class ManagedProxyManager
{
    static public unsafe ManagedProxy GetManagedProxy(void* pobject)
    {
        IntPtr objectPtr = new IntPtr(pobject);
        if (ManagedProxyManager.dicManagedProxy_.ContainsKey(objectPtr))
        {
            return ManagedProxyManager.dicManagedProxy_[objectPtr];
        }
        else
        {
            return null;
        }
    }

    static public unsafe void RemoveManagedProxy(void* pobject)
    {
        IntPtr objectPtr = new IntPtr(pobject);
        if (ManagedProxyManager.dicManagedProxy_.ContainsKey(objectPtr))
        {
            ManagedProxyManager.dicManagedProxy_.Remove(objectPtr);
        }
    }

    static public unsafe void AddManagedProxy(void* pobject, ManagedProxy Proxy)
    {
        IntPtr objectPtr = new IntPtr(pobject);
        if (!ManagedProxyManager.dicManagedProxy_.ContainsKey(objectPtr))
        {
            ManagedProxyManager.dicManagedProxy_.Add(objectPtr, Proxy);
        }
    }

    public static IDictionary<System.IntPtr, ManagedProxy> dicManagedProxy_ = new Dictionary<System.IntPtr, ManagedProxy>();
}
