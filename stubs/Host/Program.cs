// Stand-in for the host (AutoCAD): opens a new drawing, loads the plug-in by path, runs the commands typed on standard input.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

var doc = Application.DocumentManager.Add("acadiso.dwt");
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Vor.Acad.dll"));
// On Linux the types built on WPF can't load; the entry point and the commands are among the rest.
Type[] types;
try { types = plugin.GetTypes(); }
catch (ReflectionTypeLoadException ex) { types = ex.Types.OfType<Type>().ToArray(); }

var app = (IExtensionApplication)Activator.CreateInstance(types.First(t => typeof(IExtensionApplication).IsAssignableFrom(t)))!;
var commands = types
    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
    .Select(m => (Method: m, Attribute: m.GetCustomAttribute<CommandMethodAttribute>()))
    .Where(c => c.Attribute != null)
    .ToDictionary(c => c.Attribute!.GlobalName, c => c.Method, StringComparer.OrdinalIgnoreCase);
// AutoCAD keeps one instance of a command class per drawing; there is one drawing here.
var instances = new Dictionary<Type, object>();

app.Initialize();
while (true)
{
    doc.Editor.WriteMessage("\nКоманда: ");
    // What the plug-in sent with SendStringToExecute runs first, as if typed.
    bool sent = doc.PendingInput.Count > 0;
    string? line = sent ? doc.PendingInput.Dequeue() : Console.ReadLine();
    if (line == null) break;
    if (sent || Console.IsInputRedirected) doc.Editor.WriteMessage(line);
    // "_" asks for the English name, which is the only one here.
    string name = line.Trim().TrimStart('_');
    if (name.Length == 0) continue;
    if (!commands.TryGetValue(name, out var method))
    {
        doc.Editor.WriteMessage($"\nНеизвестная команда \"{name.ToUpperInvariant()}\".  Нажмите F1 для получения справки.");
        continue;
    }
    try
    {
        var type = method.DeclaringType!;
        object? target = method.IsStatic ? null
            : instances.TryGetValue(type, out var o) ? o : instances[type] = Activator.CreateInstance(type)!;
        method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
    // AutoCAD reports an exception that escapes a command and goes on.
    catch (System.Exception ex) { doc.Editor.WriteMessage($"\n{ex.GetType().FullName}: {ex.Message}"); }
}
doc.Editor.WriteMessage("\n");
app.Terminate();
