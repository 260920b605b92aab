/*
 * Checks the host API that formulas see: SetDebugMode's routing of console output into the log,
 * history reading and its time bounds, the two-way formula and info panel link,
 * FormulaForm.Create's reuse of a live form, and the example host run end to end. Console writers
 * and the current folder are process-wide, so tests that swap them restore them in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using fox.api;
using Xunit;

public unsafe class ApiTests
{
    /// <summary>
    /// Wraps a fresh unmanaged block, as Program.Main does, so each test gets its own Application.
    /// </summary>
    static Application NewApplication()
    {
        return new Application((IApplication*)Marshal.AllocHGlobal(sizeof(IApplication)));
    }

    [Fact]
    public void ConsoleOutputReachesTheHostsLogInDebugMode()
    {
        var output = Console.Out;
        var error = Console.Error;
        var log = new StringWriter();
        try
        {
            // SetDebugMode(true) points Console.Out at the host log, and WriteLog writes to
            // Console.Error, so capturing Error captures what the formula prints.
            Console.SetError(log);
            NewApplication().SetDebugMode(true);
            Console.WriteLine("from the formula");
        }
        finally
        {
            // Out must be restored too, since SetDebugMode replaced it.
            Console.SetOut(output);
            Console.SetError(error);
        }
        Assert.Equal("from the formula" + Environment.NewLine, log.ToString());
    }

    [Fact]
    public void GetHistoryDataKeepsTheBarsWithinTheBounds()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "history"));
        // Each line is a time, then open, hight, low, close, vol, amount, settle and OpenInterest.
        File.WriteAllLines(Path.Combine(folder, "history", "SZ000001_DC_MIN5.csv"), new[] {
            "2026-01-05 09:35,1,2,0.5,1.5,100,150,1.5,0",
            "2026-01-05 09:40,1.5,2.5,1,2,200,400,2,0",
            "2026-01-05 09:45,2,3,1.5,2.5,300,750,2.5,7" });
        var current = Environment.CurrentDirectory;
        try
        {
            // GetHistoryData reads history/<code>_<period>.csv relative to the current folder, so
            // the test points that folder at the temporary one.
            Environment.CurrentDirectory = folder;
            var app = NewApplication();
            var all = app.GetHistoryData("SZ000001", PeriodType.DC_MIN5, SplitType.ST_NOT);
            Assert.Equal(3, all.Count);
            Assert.Equal(new DateTime(2026, 1, 5, 9, 45, 0), all[2].time);
            Assert.Equal(new[] { 2f, 3f, 1.5f, 2.5f, 300f, 750f, 2.5f, 7f }, new[] { all[2].open, all[2].hight, all[2].low, all[2].close, all[2].vol, all[2].amount, all[2].settle, all[2].OpenInterest });

            // Both bounds are inclusive: from 9:40 with no end keeps the 9:40 and 9:45 bars, and
            // 9:36 to 9:40 keeps only the 9:40 bar, whose close is 2.
            Assert.Equal(2, app.GetHistoryData("SZ000001", PeriodType.DC_MIN5, SplitType.ST_NOT, new DateTime(2026, 1, 5, 9, 40, 0), null).Count);
            var between = app.GetHistoryData("SZ000001", PeriodType.DC_MIN5, SplitType.ST_NOT, new DateTime(2026, 1, 5, 9, 36, 0), new DateTime(2026, 1, 5, 9, 40, 0));
            Assert.Equal(2f, Assert.Single(between).close);
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [Fact]
    public void BindInfoPanelManagedLinksBothWays()
    {
        var formula = new Formula();
        var panel = new InfoPanelControl();
        formula.BindInfoPanelManaged(panel);
        Assert.Same(panel, formula.InfoPanel);
        Assert.Same(formula, panel.Formula);
    }

    [Fact]
    public void CreateReusesTheLiveFormAndReplacesAClosedOne()
    {
        ManagedProxy.app_ = NewApplication();
        var form = FormulaForm.Create(typeof(FormulaForm));
        Assert.False(form.IsDisposed);
        Assert.Same(ManagedProxy.app_, form.App);
        Assert.Same(form, FormulaForm.Create(typeof(FormulaForm)));

        // Close goes through Invoke so it runs on the thread owning the form's handle, which must
        // exist first; SpinUntil returns false after 10 seconds and fails the test.
        Assert.True(SpinWait.SpinUntil(() => form.IsHandleCreated, 10000));
        form.Invoke(new Action(form.Close));
        Assert.True(SpinWait.SpinUntil(() => form.IsDisposed, 10000));

        var next = FormulaForm.Create(typeof(FormulaForm));
        Assert.NotSame(form, next);
        Assert.False(next.IsDisposed);
        Assert.True(SpinWait.SpinUntil(() => next.IsHandleCreated, 10000));
        next.Invoke(new Action(next.Close));
    }

    [Fact]
    public void ExampleHostLoadsBindsSetsGetsAndCalls()
    {
        var output = Console.Out;
        var error = Console.Error;
        var current = Environment.CurrentDirectory;
        var printed = new StringWriter();
        var log = new StringWriter();
        int done, failed;
        try
        {
            // Main opens MovingAverage.fml by a relative path, so the current folder is set to the
            // application's folder.
            Environment.CurrentDirectory = ManagedProxyBase.GetAppPath();
            Console.SetOut(printed);
            Console.SetError(log);
            done = Program.Main(new[] { "MovingAverage.fml", "MovingAverage", "Code=SH600000", "Code", "Average(3)" });
            failed = Program.Main(new[] { "MovingAverage.fml", "MovingAverage", "Missing" });
        }
        finally
        {
            Environment.CurrentDirectory = current;
            Console.SetOut(output);
            Console.SetError(error);
        }
        Assert.Equal(0, done);
        // Output holds the echoed set, the get, then the call's result, the mean of the closes
        // 10.2, 10.6 and 11.2; the text the formula prints lands in the log.
        Assert.Equal("Code=SH600000\nCode = SH600000\nAverage(3) = " + (10.2f + 10.6f + 11.2f) / 3 + "\n", printed.ToString().Replace(Environment.NewLine, "\n"));
        Assert.Contains("Average of the last 3 closes of SH600000", log.ToString());
        // Getting an unknown property makes Main return 1 and print a message naming it.
        Assert.Equal(1, failed);
        Assert.Contains("Missing", log.ToString());
    }
}
