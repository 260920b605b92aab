using System;
using System.Reflection;

unsafe class ManagedStaticProxy : ManagedProxyBase
{
    private Type managedType_;

    protected override Type getManagedType()
    {
        return managedType_;
    }

    /// <summary>
    /// Only static members, invoked with a null target. Visibility comes from the caller's flags,
    /// such as Public from setProperty and getProperty.
    /// </summary>
    protected override object invokeFunction(string functionName, object[] @params, BindingFlags bindingFlags)
    {
        var returnValue = managedType_.InvokeMember(functionName,
                bindingFlags | BindingFlags.Static,
                null,
                null,
                @params);

        return returnValue;
    }
}
