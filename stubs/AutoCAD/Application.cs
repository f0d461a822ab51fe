// A stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices), used because AutoCAD
// cannot run here.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>Приложение: документы, системные переменные, простой.</summary>
    public static class Application
    {
        /// <summary>
        /// Only these two variables exist in this stub, so any other name throws here, whereas
        /// AutoCAD answers for its full set of system variables.
        /// </summary>
        private static readonly Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["MSLTSCALE"] = (short)1, ["COLORTHEME"] = (short)0,
        };

        public static DocumentCollection DocumentManager { get; } = new();

        public static event EventHandler? Idle;
        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged;

        /// <summary>Неизвестная переменная — ошибка eInvalidInput.</summary>
        public static object GetSystemVariable(string name) =>
            Vars.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(ErrorStatus.InvalidInput);

        public static void SetSystemVariable(string name, object value)
        {
            GetSystemVariable(name);
            Vars[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document d) => Document = d;
        public Document Document { get; }
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) => GlobalCommandName = name;
        public string GlobalCommandName { get; }
    }

    /// <summary>Открытые документы; при старте — один, с пустым чертежом.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        internal readonly List<Document> Documents = new();

        internal DocumentCollection()
        {
            MdiActiveDocument = new Document(new Database(true, false));
            Documents.Add(MdiActiveDocument);
        }

        public Document MdiActiveDocument { get; internal set; }

        public event EventHandler<DocumentCollectionEventArgs>? DocumentCreated;
        public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDestroyed;

        internal void Created(Document d) => DocumentCreated?.Invoke(this, new(d));
        internal void ToBeDestroyed(Document d) => DocumentToBeDestroyed?.Invoke(this, new(d));

        /// <summary>Команд в очереди здесь нет: обратный вызов выполняется сразу.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object? data) => callback(data!);

        public IEnumerator GetEnumerator() => Documents.GetEnumerator();
    }

    /// <summary>Документ: чертёж, редактор, текущая команда и её события.</summary>
    public sealed class Document
    {
        internal Document(Database db)
        {
            Database = db;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string CommandInProgress { get; internal set; } = "";

        public event EventHandler<CommandEventArgs>? CommandEnded;
        public event EventHandler<CommandEventArgs>? CommandCancelled;
        public event EventHandler? ImpliedSelectionChanged;

        internal void Ended(string name, bool cancelled) =>
            (cancelled ? CommandCancelled : CommandEnded)?.Invoke(this, new CommandEventArgs(name));

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Одна команда за раз — блокировать нечего.</summary>
        public DocumentLock LockDocument() => new();

        /// <summary>Командной строки здесь нет: строка, отправленная лентой, не выполняется.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) { }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>То же приложение, как его видит ядро (accoremgd).</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
    }
}
