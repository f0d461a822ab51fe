using Autodesk.AutoCAD.ApplicationServices;
using Signs.Acad;
using Signs.Acad.Services;
using Xunit;

// AutoCAD's application state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Signs.Tests;

/// <summary>A test on the AutoCAD stand-in: the plug-in loaded once, a new drawing, default settings.</summary>
public abstract class AcadTest
{
    /// <summary>What PluginApp.Initialize printed when the plug-in was loaded.</summary>
    protected static readonly string LoadOutput;

    protected readonly Document Doc;

    static AcadTest() => LoadOutput = Load();

    protected AcadTest()
    {
        DrawSettings.DrawingScale = 500;
        DrawSettings.SignScale = 5;
        Host.Input = TextReader.Null;
        Doc = Host.NewDocument();
    }

    private static string Load()
    {
        var was = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { new PluginApp().Initialize(); }
        finally { Console.SetOut(was); }
        return w.ToString();
    }

    /// <summary>The user's typed answers, one a line, for the Editor's prompts.</summary>
    protected static void Type(params string[] lines) => Host.Input = new StringReader(string.Join("\n", lines) + "\n");

    /// <summary>What the action wrote on the command line.</summary>
    protected static string Output(Action action)
    {
        var was = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { action(); }
        finally { Console.SetOut(was); }
        return w.ToString();
    }
}
