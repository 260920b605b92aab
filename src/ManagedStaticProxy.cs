/*
 * Proxy for a type's static members: the type is resolved once at construction from a DLL or a
 * script. Each call goes through InvokeMember with a null target and Static added to the base
 * class's flags, so no instance is created here.
 */
using System;
using System.Reflection;
using std;

unsafe class ManagedStaticProxy : ManagedProxyBase
{
    private Type managedType_;

    public ManagedStaticProxy(basic_string* dllFilename, basic_string* typeName, basic_string* fmlName)
    {
        managedType_ = getTypeFromFile(new string(dllFilename->c_str()), new string(typeName->c_str()), new string(fmlName->c_str()));
    }

    protected override Type getManagedType()
    {
        return managedType_;
    }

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
