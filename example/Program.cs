// Plays the native host's part: loads a formula through the bridge and drives it by name.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using boost;
using std;

/// <summary>
/// Fields and nested calls are shown in the order they run: each step of args is applied to the
/// formula through the proxy, and the result is printed.
/// </summary>
public static unsafe class Program
{
    /// <summary>
    /// Host.exe formula type [Name=value | Name | Name(a,b)]... A formula file ending in .dll is
    /// loaded as it is; any other file's text is the script.
    /// </summary>
    public static int Main(string[] args)
    {
        // Captured before SetDebugMode(true) redirects Console.Out into the host's log, so the
        // results printed below still reach the caller's output while anything the formula prints
        // goes to the log.
        var output = Console.Out;
        try
        {
            ManagedProxy.app_ = new fox.api.Application((fox.api.IApplication*)Marshal.AllocHGlobal(sizeof(fox.api.IApplication)));
            ManagedProxy.app_.SetDebugMode(true);

            // For a .dll the path itself is passed; otherwise the file's whole text goes in this
            // same argument, while args[0] still serves as the formula name below.
            var dllFilename = new basic_string(args[0].EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) ? args[0] : File.ReadAllText(args[0]));
            var typeName = new basic_string(args[1]);
            var fmlName = new basic_string(args[0]);
            // An empty deque, so the formula is built with no constructor arguments.
            var constructorArguments = new deque(0);
            var proxy = new ManagedProxy(&dllFilename, &typeName, &fmlName, &constructorArguments);

            var formula = (fox.api.IFormula*)Marshal.AllocHGlobal(sizeof(fox.api.IFormula));
            proxy.SetIFormula(formula);
            Call(proxy, "SetIFormula", (int)formula);
            Call(proxy, "SetApplication", ManagedProxy.app_);

            // A step is a set when it has '=' after its first character, else a call when it has
            // '(' after it, else a get; the '=' test comes first, so "Name=f(1)" sets Name to the
            // text "f(1)".
            foreach (var step in args.Skip(2))
            {
                var equals = step.IndexOf('=');
                var open = step.IndexOf('(');
                if (equals > 0)
                {
                    var propertyName = new basic_string(step.Substring(0, equals));
                    var value = new any();
                    AnyConverter.toAny(Value(step.Substring(equals + 1)), &value, 0);
                    proxy.setProperty(&propertyName, &value);
                    output.WriteLine(step);
                }
                else if (open > 0)
                {
                    var arguments = step.Substring(open + 1).TrimEnd(')');
                    // Without the empty check, Split would turn "Name()" into a call with one
                    // empty-string argument; TrimEnd drops the closing parenthesis before the
                    // split.
                    output.WriteLine(step + " = " + Call(proxy, step.Substring(0, open), arguments.Length == 0 ? new object[0] : arguments.Split(',').Select(Value).ToArray()));
                }
                else
                {
                    var propertyName = new basic_string(step);
                    var value = new any();
                    proxy.getProperty(&propertyName, &value);
                    output.WriteLine(step + " = " + AnyConverter.toObject(&value));
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            // GetBaseException reports the innermost exception's message, so the error actually
            // raised is printed rather than an exception wrapping it.
            Console.Error.WriteLine(e.GetBaseException().Message);
            return 1;
        }
    }

    private static object Call(ManagedProxy proxy, string name, params object[] arguments)
    {
        var functionName = new basic_string(name);
        var @params = new deque(arguments.Length);
        for (int i = 0; i < arguments.Length; i++)
        {
            AnyConverter.toAny(arguments[i], @params.at(i), 0);
        }
        var result = new any();
        proxy.invoke(&functionName, &@params, &result);
        return AnyConverter.toObject(&result);
    }

    private static object Value(string text)
    {
        int number;
        // "3" becomes the int 3, while "SH600000" or "3.5" stays a string.
        return int.TryParse(text, out number) ? (object)number : text;
    }
}
