/*
 * Wraps one instance of a managed type, loaded from an assembly or compiled from a script, behind
 * a GCHandle whose IntPtr value is kept as a raw pointer for native callers. The constructor
 * converts the native argument deque to objects, creates the instance and allocates the handle.
 * getManagedType and invokeFunction turn that pointer back into the handle and read its Target.
 * release frees the handle and nulls the pointer; after that, those calls hand a zero pointer to
 * GCHandle.FromIntPtr, which throws. The script flag and the IFormula pointer are only stored and
 * returned here.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using boost;
using std;

unsafe class ManagedProxy : ManagedProxyBase
{
    /// <summary>
    /// Holds the GCHandle's IntPtr as a pointer, not the object's address; null after release.
    /// </summary>
    private void* ptr2ManagedObject_;
    private bool script_;
    private fox.api.IFormula* formula_;

    /// <summary>
    /// Static and shared by every proxy; FormulaForm.FormThread hands it to each form it builds.
    /// </summary>
    public static fox.api.Application app_;
    public static bool bDebug_ = false;

    /// <summary>
    /// Makes an instance of typeName from the DLL or script, with the converted constructor
    /// arguments.
    /// </summary>
    public ManagedProxy(basic_string* dllFilename, basic_string* typeName, basic_string* fmlName, deque* @params)
    {
        var managedType = getTypeFromFile(new string(dllFilename->c_str()), new string(typeName->c_str()), new string(fmlName->c_str()));
        // Activator picks the constructor whose parameters fit the converted argument types; the
        // normal (unpinned) handle keeps the object alive until release.
        ptr2ManagedObject_ = nativePointerFromManagedObject(Activator.CreateInstance(managedType, cliArrayFromAnyArray(@params)));
    }

    public void release()
    {
        // Copying and then nulling the field makes a second release a no-op instead of freeing the
        // same handle twice.
        var localPtr = ptr2ManagedObject_;
        if (localPtr != null)
        {
            var objectPtr = new IntPtr(localPtr);
            var handle = GCHandle.FromIntPtr(objectPtr);

            handle.Free();

            ptr2ManagedObject_ = null;
        }
    }

    public void* nativePointer()
    {
        return ptr2ManagedObject_;
    }

    public bool IsScript()
    {
        return script_;
    }

    public void SetIsScript( bool b)
    {
        script_ = b;
    }

    protected override Type getManagedType()
    {
        var proxyPtr = new IntPtr(ptr2ManagedObject_);
        var proxyObject = GCHandle.FromIntPtr(proxyPtr);

        var managedType = proxyObject.Target.GetType();

        return managedType;
    }

    public void SetIFormula( fox.api.IFormula* p )
    {
        formula_ = p;
    }

    public fox.api.IFormula* GetFormula()
    {
        return formula_;
    }

    protected override object invokeFunction(string functionName, object[] @params, BindingFlags bindingFlags)
    {
        var proxyPtr = new IntPtr(ptr2ManagedObject_);
        var proxyObject = GCHandle.FromIntPtr(proxyPtr);
        var managedObject = proxyObject.Target;

        var managedType = managedObject.GetType();

        // Instance, Public, Static and FlattenHierarchy are added to the caller's flags, so public
        // static members of the type and its bases resolve through the instance too.
        var returnValue = managedType.InvokeMember(functionName,

                bindingFlags | BindingFlags.Instance | BindingFlags.Public |
                               BindingFlags.Static | BindingFlags.FlattenHierarchy,
                null,
                managedObject,
                @params);

        return returnValue;
    }

    private object instance()
    {
        var proxyInstHandle = new IntPtr(ptr2ManagedObject_);
        var proxyObject = GCHandle.FromIntPtr(proxyInstHandle);
        var managedObject = proxyObject.Target;
        return managedObject;
    }

    private void* nativePointerFromManagedObject(object instance)
    {
        var objectPtr = GCHandle.ToIntPtr(GCHandle.Alloc(instance));
        return objectPtr.ToPointer();
    }
}
