// A stand-in for AutoCAD's .NET API, used because AutoCAD cannot run here. This file is the
// stand-in's own, not AutoCAD's API: what AutoCAD itself does around the plug-in (the user's input,
// running commands, idle time, new drawings), for the console host and the tests.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>Роль самого AutoCAD: ввод пользователя, выполнение команд, простой, новые чертежи.</summary>
public static class Host
{
    private static TextReader? _input;

    /// <summary>Откуда запросы редактора читают ответы; по умолчанию — стандартный ввод.</summary>
    public static TextReader Input { get => _input ?? Console.In; set => _input = value; }

    /// <summary>
    /// Выполняет action в активном документе как команду globalName: на время выполнения
    /// CommandInProgress = globalName, затем CommandEnded, а если action бросила исключение —
    /// CommandCancelled и исключение выбрасывается дальше (его сообщает вызывающий: консоль или
    /// тест). В обоих случаях затем — Application.Idle.
    /// </summary>
    public static void RunCommand(string globalName, Action action)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        doc.CommandInProgress = globalName;
        bool ok = false;
        try
        {
            action();
            ok = true;
        }
        finally
        {
            try { doc.Ended(globalName, !ok); }
            finally
            {
                doc.CommandInProgress = "";
                RaiseIdle();
            }
        }
    }

    public static void RaiseIdle() => Application.RaiseIdle();

    /// <summary>Новый пустой чертёж становится активным документом; прежний закрывается.</summary>
    public static Document NewDocument()
    {
        var dm = Application.DocumentManager;
        var old = dm.MdiActiveDocument;
        dm.ToBeDestroyed(old);
        dm.Documents.Remove(old);
        var doc = new Document(new Database(true, false));
        dm.Documents.Add(doc);
        dm.MdiActiveDocument = doc;
        dm.Created(doc);
        return doc;
    }
}
