/*
 * Shared plumbing for both proxies. Native calls arrive as std and boost pointers; names and any
 * values become .NET objects, go through the subclass's invokeFunction, and results are written
 * back into the caller's any slots. Types come from getTypeFromFile: a name ending in .dll is
 * loaded from disk, and anything else is taken as C# script text and compiled in memory. Before
 * compiling, the script's import lines are resolved to referenced assemblies, with COM DLLs
 * registered by regsvr32 and converted by tlbimp.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using std;
using boost;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

abstract unsafe partial class ManagedProxyBase : IDisposable
{
    protected IDictionary<string, object[]> dicParams_;

    public void setProperty(basic_string* propertyName, any* value)
    {
        // A setter takes exactly one argument, so the single converted any is wrapped in a
        // one-element array.
        var paramValue = new object[] { AnyConverter.toObject(value) };
        invokeFunction(new string(propertyName->c_str()), paramValue, BindingFlags.SetProperty | BindingFlags.Public);
    }

    public void getProperty(basic_string* propertyName, any* value)
    {
        var funcName = new string(propertyName->c_str());
        // A getter takes no arguments; the returned object is written into the caller's any.
        var returnValue = invokeFunction(funcName, null, BindingFlags.GetProperty | BindingFlags.Public);
        AnyConverter.toAny(returnValue, value, 0);
    }

    /// <summary>
    /// Calls the method with the converted arguments, copies out and ref results back into their
    /// slots and writes the return value into the caller's any.
    /// </summary>
    public void invoke(basic_string* functionName, deque* @params, any* result)
    {
        var funcName = new string(functionName->c_str());
        var paramValue = cliArrayFromAnyArray(@params);
        var returnValue = invokeFunction(funcName, paramValue, BindingFlags.InvokeMethod | BindingFlags.Public);
        // The method is looked up again only to learn which parameters are out or ref; First takes
        // the earliest public method with this name and argument count and throws if there is
        // none.
        var functionInfo = getManagedType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
            .First(m => m.Name == funcName && m.GetParameters().Length == paramValue.Length);
        // InvokeMember writes ref and out results back into paramValue, so they are copied out of
        // it after the call.
        retrieveOutputParameters(functionInfo, paramValue, @params);
        AnyConverter.toAny(returnValue, result, 0);
    }

    public static object[] cliArrayFromAnyArray(deque* anyArray)
    {
        // The deque is read as two 32-bit words at its start, a begin and an end address, with the
        // any values laid out 4 bytes apart from begin.
        var first = *(int*)anyArray;
        // For example, begin 0x1000 and end 0x100C give (12 >> 2) = 3 values, read at 0x1000,
        // 0x1004 and 0x1008.
        var size = (*(int*)((byte*)anyArray + 4) - first) >> 2;
        var result = new object[size];
        int idx = 0;
        while (idx < size)
        {
            var p = (any*)(first + idx * 4);
            result[idx] = AnyConverter.toObject(p);
            ++idx;
        }

        return result;
    }

    protected abstract object invokeFunction(string functionName, object[] @params, BindingFlags bindingFlags);

    protected abstract Type getManagedType();

    /// <summary>
    /// Returns the name unchanged if that file exists. Otherwise only its file name is kept and
    /// tried as fmldll\name relative to the current directory, then under the executing assembly's
    /// folder; if neither exists, it throws DllNotFoundException with the last path tried.
    /// </summary>
    public static string locateAssembly(string dllFilename)
    {
        var FmlDllFolderName = "fmldll";
        var fileInfo = new FileInfo(dllFilename);
        if (!fileInfo.Exists)
        {
            var path = Path.Combine(FmlDllFolderName, fileInfo.Name);
            if (!File.Exists(path))
            {
                // path is still relative here, so Combine appends fmldll\name to the assembly's
                // directory.
                path = Path.Combine(new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).DirectoryName, path);     //程序当前目录
                if (!File.Exists(path))
                {
                    throw new DllNotFoundException(path);
                }
            }

            return path;
        }

        return dllFilename;
    }

    /// <summary>
    /// Uses the same layout as cliArrayFromAnyArray: the any for a parameter sits at the deque's
    /// first word plus 4 times its position.
    /// </summary>
    public static void retrieveOutputParameters(MethodInfo functionInfo, object[] @params, deque* inputParams)
    {
        var paramEtor = functionInfo.GetParameters().GetEnumerator();        
        while (paramEtor.MoveNext())
        {
            var parameter = (ParameterInfo)paramEtor.Current;
            // By-value parameters and the return slot are skipped, so their any slots keep the
            // caller's values.
            if ((parameter.IsOut || parameter.ParameterType.IsByRef) && !parameter.IsRetval)
            {
                var anyValue = (any*)(*(int*)inputParams + parameter.Position * 4);
                AnyConverter.toAny(@params[parameter.Position], anyValue, 0);
            }
        }
    }

    public static Type getTypeFromFile(string dllFilename, string typeName, string fmlName)
    {
        // A case-insensitive .dll suffix decides the path; without it, the first argument is
        // script text, not a file name. Assembly.GetType returns null when the type is absent.
        if (dllFilename.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
        {
            return Assembly.LoadFrom(locateAssembly(dllFilename)).GetType(typeName);
        }
        else
        {
            return getTypeFromString(dllFilename, typeName, fmlName);
        }
    }

    /// <summary>
    /// Compiles the script in memory. Each "import x.dll" line is taken out and x.dll referenced.
    /// A script in function mode is a whole file; any other is the body of a Formula class named
    /// typeName, with its using lines on top.
    /// </summary>
    public static Type getTypeFromString(string strScript, string typeName, string fmlName)
    {
        // This executing assembly is referenced so that scripts can use the fox.api types, such as
        // the Formula base class.
        var parameters = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", Assembly.GetExecutingAssembly().Location });
        parameters.GenerateInMemory = true;
        // Import lines are cut out before the mode check and the using extraction, so they never
        // reach the compiler as source.
        foreach (var import in ParseAndRemoveImport(ref strScript))
        {
            // For "import x.dll", dropping the keyword and trimming leaves "x.dll", which is
            // looked up next to the formula file and in the application folders.
            var dll = SearchDllFormApp(import.Substring("import".Length).Trim(), fmlName);
            // An unmanaged DLL is swapped for its tlbimp interop assembly; when that conversion
            // fails, CallTlbImp returns "" and that string is what gets added.
            parameters.ReferencedAssemblies.Add(IsManagedDll(dll) ? dll : CallTlbImp(dll));
        }
        if (!IsFunctionScriptMode(strScript))
        {
            var usings = ParseUsing(strScript);
            foreach (var line in usings)
            {
                // using directives cannot appear inside a class body, so each one is cut here and
                // placed back above the generated class.
                strScript = strScript.Replace(line, "");
            }
            // For example, "using A;\nint x;" with typeName F becomes "using A;", then "public
            // class F : fox.api.Formula", then "{", the remaining "\nint x;" and "}".
            strScript = string.Join(Environment.NewLine, usings) + Environment.NewLine +
                "public class " + typeName + " : fox.api.Formula" + Environment.NewLine + "{" + Environment.NewLine + strScript + Environment.NewLine + "}";
        }
        var results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters, strScript);
        if (results.Errors.HasErrors)
        {
            // Only errors, not warnings, go into the message, one per line.
            throw new InvalidOperationException(string.Join(Environment.NewLine, results.Errors.Cast<System.CodeDom.Compiler.CompilerError>().Where(e => !e.IsWarning)));
        }
        // typeName must match the class the script declares or the wrapper generated above;
        // otherwise this returns null.
        return results.CompiledAssembly.GetType(typeName);
    }
    #region 接受外部程序集

    /// <summary>
    /// Matches a line that starts with "using" (any case) plus whitespace, but not a using
    /// statement, up to the end of the line, splits on ';' and re-adds ';' to each piece that is not
    /// blank. For example, "using A; using B;" gives "using A;" and " using B;".
    /// </summary>
    public static string[] ParseUsing(string strScript)
    {
        List<string> all_using = new List<string>();
        // The lookbehind allows only spaces or tabs before the keyword, and .+ stops at the line
        // end because Singleline is off.
        System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(?<=^[ \t]*)using(\s)+[^(\s].+", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        MatchCollection matchCollection = re.Matches(strScript);
        for (int j = 0; j < matchCollection.Count; j++)
        {
            string all_using_str = matchCollection[j].ToString();
            string[] using_pieces = all_using_str.Split(new char[] { ';' });
            for (int i = 0; i < using_pieces.Length; i++)
            {
                // With \r\n endings the match ends in \r, so "using A;\r" splits into "using A"
                // and "\r"; the blank "\r" piece is dropped.
                if (using_pieces[i].Trim() != "" && using_pieces[i] != ";")
                {
                    all_using.Add(using_pieces[i]+";");

                }
            }
        }
        return all_using.ToArray();
    }
    /// <summary>
    /// Each entry is a line that starts with "import", from the keyword up to the end of the line.
    /// The entries are removed from the caller's script.
    /// </summary>
    public static string[] ParseAndRemoveImport(ref string strScript)
    {
        // IgnoreCase means "Import" or "IMPORT" at the start of a line is taken as well.
        System.Text.RegularExpressions.Regex import = new System.Text.RegularExpressions.Regex(@"(?<=^[ \t]*)import(\s)+.+", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        MatchCollection import_cl = import.Matches(strScript);
        string[] external_Paths = new string[import_cl.Count];//存储外部dll 地址
        string import_line;
        for (int i = 0; i < import_cl.Count; i++)
        {
            import_line = import_cl[i].ToString();
            external_Paths[i] = import_line;
            // Replace removes every occurrence of the matched text anywhere in the script, not
            // only the matched line.
            strScript = strScript.Replace(import_line, "");
        }
        return external_Paths;
    }

    /// <summary>
    /// 根据脚本判断其模式；方法调用脚本 或 脚本片段
    /// </summary>
    /// <param name="strScript"></param>
    /// <returns></returns>
    public static bool IsFunctionScriptMode(string strScript)
    {
        // "class Formula00001" matches, and so does any longer digit run; "Formula1234", with four
        // digits, does not.
        System.Text.RegularExpressions.Regex formula_re = new System.Text.RegularExpressions.Regex(@"Formula\d{5,}", RegexOptions.IgnoreCase);
        MatchCollection formula_cl = formula_re.Matches(strScript);
        if (formula_cl.Count > 0)
            return true;
        else
            return false;
    }
    /// <summary>
    /// GetAssemblyName throws for a file without a managed manifest or one that cannot be read.
    /// Such a file is then treated as managed only if its name ends in "Lib.dll" (case-sensitive),
    /// the suffix CallTlbImp gives its output.
    /// </summary>
    public static bool IsManagedDll(string strDll)
    {
        try
        {
            return System.Reflection.AssemblyName.GetAssemblyName(strDll).Name.Length > 0;
        }
        catch (Exception)
        {
        }
        return strDll.EndsWith("Lib.dll");

    }
    /// <summary>
    /// Runs regsvr32 silently and waits for it to exit; any failure to start is swallowed, and the
    /// result reflects only the name's "Lib.dll" suffix.
    /// </summary>
    public static bool RegSvr32(string strDll)
    {
        try
        {
            Process pro = new Process();
            pro.StartInfo.FileName = "Regsvr32.exe";
            String quote = "\"";
            pro.StartInfo.Arguments = "/s " + quote + strDll + quote;
            pro.StartInfo.CreateNoWindow = true;
            pro.StartInfo.UseShellExecute = false;
            pro.Start();
            pro.WaitForExit();
            pro.Dispose();
        }
        catch (Exception)
        {
        }
        return strDll.EndsWith("Lib.dll");
    }
    public static string CallTlbImp(string strDll)
    {
        try
        {
            // For example, C:\x\Foo.dll maps to <app folder>\FooLib.dll; the Replace is
            // case-sensitive and affects every ".dll" in the path.
            String strTlbImpDll = ManagedProxyBase.GetAppPath() + "\\" + Path.GetFileName(strDll);
            strTlbImpDll = strTlbImpDll.Replace(".dll", "Lib.dll");
            // An interop assembly from an earlier run is reused without registering or converting
            // again.
            if (File.Exists(strTlbImpDll))
                return strTlbImpDll;
            ManagedProxyBase.RegSvr32(strDll);
            Process pro = new Process();
            // tlbimp.exe is expected in the application folder.
            pro.StartInfo.FileName = ManagedProxyBase.GetAppPath() + "\\tlbimp.exe";
            String quote = "\"";
            pro.StartInfo.Arguments = quote + strDll + quote + " /out:" + quote + strTlbImpDll + quote;
            pro.StartInfo.CreateNoWindow = true;
            pro.StartInfo.UseShellExecute = false;
            pro.Start();
            pro.WaitForExit();
            pro.Dispose();
            if (File.Exists(strTlbImpDll))
            {
                return strTlbImpDll;
            }
        }
        catch (Exception)
        {
        }
        // Reached when tlbimp produced no file or an exception was swallowed.
        return "";
    }
    public static String GetAppPath()
    {
        // CodeBase is a file URI; taking UriBuilder.Path and unescaping it turns escapes such as
        // %20 back into spaces before the directory is taken.
        return Path.GetDirectoryName(System.Uri.UnescapeDataString(new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));
    }
    /// <summary>
    /// Search order: an absolute path as given, then the formula file's folder, the app's fmldll
    /// folder, the app folder, and finally the name unchanged.
    /// </summary>
    public static string SearchDllFormApp(string strDll, string strFmlPathName)
    {
        String strNewDllFile;
        // An index above 0 means a drive separator after at least one character; for example,
        // "C:\a.dll" gives 1.
        if (strDll.IndexOf(":\\") > 0)
            return strDll;
        strNewDllFile = Path.GetDirectoryName(strFmlPathName) + "\\" + strDll;
        if (File.Exists(strNewDllFile))
            return strNewDllFile;
        strNewDllFile = GetAppPath() + "\\fmldll\\" + strDll;
        if (File.Exists(strNewDllFile))
            return strNewDllFile;
        strNewDllFile = GetAppPath() + "\\" + strDll;
        if (File.Exists(strNewDllFile))
            return strNewDllFile;
        return strDll;
    }
    #endregion

    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
