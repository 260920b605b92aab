/*
 * Drives the bridge directly: ManagedProxy and ManagedStaticProxy on SampleFormula from this test
 * assembly, script compilation in fragment, whole-class and import forms, the parsing and
 * DLL-search helpers, and ManagedProxyManager. Values cross in any slots and basic_strings, with
 * AnyConverter filling and reading them. Parallel runs are off for the whole assembly because
 * tests here and in the API tests change the current folder, Console writers and static
 * properties.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using boost;
using std;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One constructor argument selects the int constructor, and Divide's out and ref parameters
/// exercise write-back into slots.
/// </summary>
public class SampleFormula : fox.api.Formula
{
    public SampleFormula() { }
    public SampleFormula(int number) { Number = number; }

    public int Number { get; set; }
    public string Text { get; set; }
    public static int Shared { get; set; }

    public static int Double(int value) { return value * 2; }

    public int Divide(int dividend, int divisor, out int remainder, ref int calls)
    {
        remainder = dividend % divisor;
        calls++;
        return dividend / divisor;
    }
}

public unsafe class ProxyTests
{
    /// <summary>
    /// This assembly holds SampleFormula, so proxies load their type from its file.
    /// </summary>
    static readonly string TestsDll = typeof(SampleFormula).Assembly.Location;

    /// <summary>
    /// Reads the object behind the any's GCHandle without AnyConverter's string conversion, so a
    /// test can see the stored type.
    /// </summary>
    static object Held(any value)
    {
        return GCHandle.FromIntPtr(new IntPtr(value.content)).Target;
    }

    static ManagedProxy SampleProxy(deque arguments)
    {
        var dll = new basic_string(TestsDll);
        var type = new basic_string("SampleFormula");
        var fml = new basic_string("");
        return new ManagedProxy(&dll, &type, &fml, &arguments);
    }

    [Fact]
    public void PropertiesOfADllFormulaAreSetAndReadInAnys()
    {
        var arguments = new deque(1);
        // One slot holding 5 selects SampleFormula(int), so Number starts at 5.
        AnyConverter.toAny(5, arguments.at(0), 0);
        var proxy = SampleProxy(arguments);

        var number = new basic_string("Number");
        var text = new basic_string("Text");
        var value = new any();
        proxy.getProperty(&number, &value);
        Assert.Equal(5, AnyConverter.toObject(&value));

        AnyConverter.toAny(7, &value, 0);
        proxy.setProperty(&number, &value);
        AnyConverter.toAny("abc", &value, 0);
        proxy.setProperty(&text, &value);

        proxy.getProperty(&number, &value);
        Assert.Equal(7, Held(value));
        proxy.getProperty(&text, &value);
        // A string put in through toAny is held as a basic_string; toObject turns it back into
        // "abc".
        Assert.IsType<basic_string>(Held(value));
        Assert.Equal("abc", AnyConverter.toObject(&value));
    }

    [Fact]
    public void StaticPropertyThroughStaticProxy()
    {
        var dll = new basic_string(TestsDll);
        var type = new basic_string("SampleFormula");
        var fml = new basic_string("");
        // Properties resolve against static members, so setting Shared changes
        // SampleFormula.Shared itself.
        var proxy = new ManagedStaticProxy(&dll, &type, &fml);
        var shared = new basic_string("Shared");
        var value = new any();
        AnyConverter.toAny(11, &value, 0);
        proxy.setProperty(&shared, &value);
        Assert.Equal(11, SampleFormula.Shared);
        // Emptying the any first proves the 11 read back comes from getProperty.
        AnyConverter.toAny(null, &value, 0);
        proxy.getProperty(&shared, &value);
        Assert.Equal(11, AnyConverter.toObject(&value));
    }

    [Fact]
    public void MethodCallWritesOutAndRefArgumentsBackIntoTheirSlots()
    {
        var proxy = SampleProxy(new deque(0));
        var divide = new basic_string("Divide");
        // Four slots for dividend, divisor, out remainder and ref calls; slot 2 stays empty
        // because an out value needs no input.
        var arguments = new deque(4);
        AnyConverter.toAny(7, arguments.at(0), 0);
        AnyConverter.toAny(2, arguments.at(1), 0);
        AnyConverter.toAny(4, arguments.at(3), 0);
        var result = new any();
        proxy.invoke(&divide, &arguments, &result);

        // 7 / 2 returns 3, remainder 1 lands in slot 2, calls goes from 4 to 5 in slot 3, and
        // by-value slot 0 keeps 7.
        Assert.Equal(3, AnyConverter.toObject(&result));
        Assert.Equal(7, AnyConverter.toObject(arguments.at(0)));
        Assert.Equal(1, AnyConverter.toObject(arguments.at(2)));
        Assert.Equal(5, AnyConverter.toObject(arguments.at(3)));
    }

    [Fact]
    public void FragmentScriptBecomesAFormulaWithItsUsingsOnTop()
    {
        // A fragment: a using directive and a bare method with no class; the bridge builds a type
        // named Fragment around it, with the using on top so StringBuilder resolves.
        var script = new basic_string("using System.Text;\npublic string Build() { return new StringBuilder(\"ab\").Append('c').ToString(); }\n");
        var type = new basic_string("Fragment");
        var fml = new basic_string("fragment.fml");
        var noArguments = new deque(0);
        var proxy = new ManagedProxy(&script, &type, &fml, &noArguments);
        var build = new basic_string("Build");
        var result = new any();
        proxy.invoke(&build, &noArguments, &result);
        Assert.Equal("abc", AnyConverter.toObject(&result));
    }

    [Fact]
    public void WholeFileAndImportScriptsCompile()
    {
        var whole = ManagedProxyBase.getTypeFromFile("using System;\npublic class Formula12345 : fox.api.Formula { public int Answer() { return 42; } }\n", "Formula12345", "whole.fml");
        Assert.Equal(42, whole.GetMethod("Answer").Invoke(Activator.CreateInstance(whole), null));

        // The import line references this assembly, so the fragment can call SampleFormula.Double;
        // the fragment's type derives from Formula.
        var imported = ManagedProxyBase.getTypeFromFile("import FormulaBridge.Tests.dll\npublic int Twice() { return SampleFormula.Double(21); }\n", "Imported", Path.Combine(Path.GetTempPath(), "imported.fml"));
        Assert.Equal(typeof(fox.api.Formula), imported.BaseType);
        Assert.Equal(42, imported.GetMethod("Twice").Invoke(Activator.CreateInstance(imported), null));
    }

    [Fact]
    public void CompileErrorThrowsWithTheCompilersMessages()
    {
        var error = Assert.Throws<InvalidOperationException>(() => ManagedProxyBase.getTypeFromFile("public int Answer() { return \"x\"; }", "Broken", "broken.fml"));
        // CS0029 is the compiler's implicit-conversion error, here for returning a string from an
        // int method.
        Assert.Contains("CS0029", error.Message);
    }

    [Fact]
    public void ScriptParsingRules()
    {
        // Directives sharing a line keep their leading space, matching ignores case, and scanning
        // continues past code lines.
        Assert.Equal(new[] { "using A;", " using B;", "USING C;" }, ManagedProxyBase.ParseUsing("using A; using B;\nint x;\nUSING C;"));
        // A comment mentioning using and a using statement with a parenthesis are not directives.
        Assert.Equal(new[] { "using A;" }, ManagedProxyBase.ParseUsing("using A;\r\n// sum using closes\r\nusing (r) { }"));
        var script = "import a.dll\n  IMPORT  b.dll\n// import prices\nint x;";
        // Import lines match regardless of case and come back without leading spaces; a comment
        // mentioning import is skipped.
        Assert.Equal(new[] { "import a.dll", "IMPORT  b.dll" }, ManagedProxyBase.ParseAndRemoveImport(ref script));
        // Removal keeps every newline and the second line's indent, so later lines keep their
        // positions.
        Assert.Equal("\n  \n// import prices\nint x;", script);
        // True for class formula12345, false for Formula1234, which differs in case and has one
        // digit fewer.
        Assert.True(ManagedProxyBase.IsFunctionScriptMode("class formula12345 {}"));
        Assert.False(ManagedProxyBase.IsFunctionScriptMode("class Formula1234 {}"));
    }

    [Fact]
    public void IsManagedDllReadsTheAssemblyNameElseTheLibSuffix()
    {
        var notAssembly = Path.Combine(Path.GetTempPath(), "native.dll");
        var tlbImported = Path.Combine(Path.GetTempPath(), "nativeLib.dll");
        File.WriteAllText(notAssembly, "not an assembly");
        File.WriteAllText(tlbImported, "not an assembly");
        Assert.True(ManagedProxyBase.IsManagedDll(TestsDll));
        Assert.False(ManagedProxyBase.IsManagedDll(notAssembly));
        Assert.True(ManagedProxyBase.IsManagedDll(tlbImported));
    }

    [Fact]
    public void LocateAssemblySearchesTheFileThenFmldllThenTheAppsFmldll()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var appFmldll = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(ManagedProxyBase).Assembly.Location), "fmldll")).FullName;
        var current = Environment.CurrentDirectory;
        try
        {
            // The fresh current folder has no fmldll, so the first lookup of located.dll falls
            // through to the application's fmldll folder.
            Environment.CurrentDirectory = folder;
            Assert.Equal(TestsDll, ManagedProxyBase.locateAssembly(TestsDll));
            File.WriteAllText(Path.Combine(appFmldll, "located.dll"), "");
            Assert.Equal(Path.Combine(appFmldll, "located.dll"), ManagedProxyBase.locateAssembly("located.dll"));
            Directory.CreateDirectory("fmldll");
            File.WriteAllText(Path.Combine("fmldll", "located.dll"), "");
            // Once the current folder's fmldll holds the file, that relative path wins.
            Assert.Equal(Path.Combine("fmldll", "located.dll"), ManagedProxyBase.locateAssembly("located.dll"));
            Assert.Throws<DllNotFoundException>(() => ManagedProxyBase.locateAssembly("missing.dll"));
        }
        finally
        {
            Environment.CurrentDirectory = current;
            Directory.Delete(appFmldll, true);
        }
    }

    [Fact]
    public void SearchDllFormAppSearchesTheFormulasFolderThenFmldllThenTheApp()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var app = ManagedProxyBase.GetAppPath();
        var fml = Path.Combine(folder, "searched.fml");
        Directory.CreateDirectory(Path.Combine(app, "fmldll"));
        File.WriteAllText(Path.Combine(folder, "searched.dll"), "");
        File.WriteAllText(Path.Combine(app, "fmldll", "searched.dll"), "");
        File.WriteAllText(Path.Combine(app, "searched.dll"), "");
        try
        {
            // A rooted path returns unchanged; a bare name is sought beside the formula file, then
            // in the application's fmldll, then in the application folder, joined with
            // backslashes.
            Assert.Equal("C:\\searched.dll", ManagedProxyBase.SearchDllFormApp("C:\\searched.dll", fml));
            Assert.Equal(folder + "\\searched.dll", ManagedProxyBase.SearchDllFormApp("searched.dll", fml));
            File.Delete(Path.Combine(folder, "searched.dll"));
            Assert.Equal(app + "\\fmldll\\searched.dll", ManagedProxyBase.SearchDllFormApp("searched.dll", fml));
            Directory.Delete(Path.Combine(app, "fmldll"), true);
            Assert.Equal(app + "\\searched.dll", ManagedProxyBase.SearchDllFormApp("searched.dll", fml));
        }
        finally
        {
            File.Delete(Path.Combine(app, "searched.dll"));
        }
        // When no folder holds the file, the bare name comes back as given.
        Assert.Equal("searched.dll", ManagedProxyBase.SearchDllFormApp("searched.dll", fml));
    }

    [Fact]
    public void ManagerKeepsTheFirstProxyAndReleaseFreesOnce()
    {
        var first = SampleProxy(new deque(0));
        var second = SampleProxy(new deque(0));
        var address = (void*)0x1234;

        ManagedProxyManager.AddManagedProxy(address, first);
        // A second proxy under an address already registered is ignored; the first stays.
        ManagedProxyManager.AddManagedProxy(address, second);
        Assert.Same(first, ManagedProxyManager.GetManagedProxy(address));
        ManagedProxyManager.RemoveManagedProxy(address);
        // Removing an address that is already gone does not throw.
        ManagedProxyManager.RemoveManagedProxy(address);
        Assert.Null(ManagedProxyManager.GetManagedProxy(address));

        first.release();
        Assert.True(first.nativePointer() == null);
        // Releasing again after the pointer is cleared does not throw.
        first.release();
    }
}
