using System;
using System.Runtime.InteropServices;
using boost;
using std;

/// <summary>
/// Converts between the host's any values and managed objects. An any holds a GCHandle to its
/// value; a host string is a basic_string, which becomes a System.String and back.
/// </summary>
unsafe static class AnyConverter
{
    /// <summary>
    /// Null for an empty any.
    /// </summary>
    public static object toObject(any* value)
    {
        if (value->content == 0)
        {
            return null;
        }
        var managedValue = GCHandle.FromIntPtr(new IntPtr(value->content)).Target;
        if (managedValue is basic_string)
        {
            return new string(((basic_string)managedValue).c_str());
        }
        return managedValue;
    }

    /// <summary>
    /// Null leaves the any empty.
    /// </summary>
    public static void toAny(object managedValue, any* value, int reserved)
    {
        if (managedValue is string)
        {
            managedValue = new basic_string((string)managedValue);
        }
        value->content = managedValue == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(managedValue)).ToInt32();
    }
}
