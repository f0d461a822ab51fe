// Plays AutoCAD's console host (accoreconsole) for the plug-in, on the AutoCAD stand-in in
// stubs/AutoCAD, because AutoCAD cannot run here. It loads the plug-in, calls its
// ExtensionApplication's Initialize, runs the commands of a script read from standard input as
// AutoCAD reads a .scr, and at the end lists the drawing's model space.
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: accoreconsole <path to Signs.dll> < script.scr");
    return 2;
}
var plugin = Assembly.LoadFrom(Path.GetFullPath(args[0]));
var ext = plugin.GetCustomAttribute<ExtensionApplicationAttribute>();
if (ext != null)
{
    ((IExtensionApplication)Activator.CreateInstance(ext.Type)!).Initialize();
}
var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
Type?[] types;
try
{
    types = plugin.GetTypes();
}
catch (ReflectionTypeLoadException e)
{
    // The palette's WPF types cannot load here; the command classes still do.
    types = e.Types;
}
foreach (var m in types.OfType<Type>().SelectMany(t => t.GetMethods()))
{
    foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>())
    {
        commands[c.GlobalName] = m;
    }
}
// AutoCAD keeps one instance of a command class per document.
var instances = new Dictionary<Type, object>();
string? line;
while ((line = Host.Input.ReadLine()) != null)
{
    var name = line.Trim();
    if (name.Length == 0)
    {
        continue;
    }
    Console.Write($"\nКоманда: {name}");
    if (!commands.TryGetValue(name, out var method))
    {
        Console.WriteLine($"\nНеизвестная команда \"{name.ToUpperInvariant()}\".");
        continue;
    }
    var target = method.IsStatic ? null : instances.TryGetValue(method.DeclaringType!, out var o) ? o
        : instances[method.DeclaringType!] = Activator.CreateInstance(method.DeclaringType!)!;
    try
    {
        Host.RunCommand(name.ToUpperInvariant(), () => method.Invoke(target, null));
    }
    catch (System.Exception ex)
    {
        var e = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
        Console.WriteLine($"\n; ошибка: {e.GetType().FullName}: {e.Message}");
    }
}
Console.WriteLine();
Console.WriteLine(ListModelSpace(Application.DocumentManager.MdiActiveDocument.Database));
return 0;

static string ListModelSpace(Database db)
{
    var sb = new StringBuilder("Пространство модели:\n");
    using var tr = db.TransactionManager.StartTransaction();
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
    foreach (ObjectId id in ms)
    {
        var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
        sb.Append($"{id.ObjectClass.DxfName} {ent.Handle} слой={ent.Layer}");
        switch (ent)
        {
            case BlockReference br:
                sb.Append($" блок={br.Name}");
                foreach (ObjectId a in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(a, OpenMode.ForRead);
                    sb.Append($" {ar.Tag}={ar.TextString}");
                }
                break;
            case DBText t:
                sb.Append($" текст=\"{t.TextString}\"");
                break;
        }
        if (ent.XData != null)
        {
            sb.Append(" xdata=[").AppendJoin("; ", ent.XData.AsArray().Select(v => $"{v.TypeCode}:{v.Value}")).Append(']');
        }
        sb.Append('\n');
        if (ent is Table tb)
        {
            for (var r = 0; r < tb.Rows.Count; r++)
            {
                sb.Append("  | ").AppendJoin(" | ", Enumerable.Range(0, tb.Columns.Count).Select(c => tb.Cells[r, c].TextString)).Append('\n');
            }
        }
    }
    tr.Commit();
    return sb.ToString();
}
