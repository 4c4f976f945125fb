/*
 * Reads commands from standard input line by line, runs them against a ModuleMain through
 * reflection, and prints any non-null result as JSON. "set Section.Field value" assigns a settings
 * field or, for a dictionary field, one of its entries. "Users" prints the tracked players. Any
 * other first word names a public method, looked for on WebMethods, then on the app, then on the
 * settings. ConsoleHost acts as both logger and task manager and writes log lines straight to the
 * console.
 */
using ModuleShared;
using srcdsModule;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

var host = new ConsoleHost();
var module = new ModuleMain(host, host, new Steamcmdhelper());
// IncludeFields is needed because ActionResult, SimpleUser and the settings expose public fields,
// which would otherwise serialize as empty objects.
var json = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    object result = null;
    try
    {
        if (words.Length == 0) continue;
        if (words[0] == "set")
        {
            // For example, "set SRCDS.TickRate 66" converts "66" to the field's type. "set
            // SRCDS.CustomOpts +sv_cheats 1" treats the third word as the key and the rest as the
            // value. A missing word throws, and the catch prints the message.
            var names = words[1].Split('.');
            object section = module.Settings.GetType().GetField(names[0]).GetValue(module.Settings);
            var field = section.GetType().GetField(names[1]);
            string value = string.Join(" ", words.Skip(2));
            if (field.GetValue(section) is Dictionary<string, string> pairs) pairs[words[2]] = string.Join(" ", words.Skip(3));
            else field.SetValue(section, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value) : Convert.ChangeType(value, field.FieldType));
        }
        else if (words[0] == "Users")
        {
            result = module.App.Users;
        }
        else
        {
            // First throws when no target has the method, and the catch prints that message. A
            // name found on more than one target goes to WebMethods first.
            object target = new object[] { module.WebMethods, module.App, module.Settings }.First(t => t.GetType().GetMethod(words[0]) != null);
            var method = target.GetType().GetMethod(words[0]);
            // Arguments are filled by position. An object parameter gets the settings and an
            // IApplicationWrapper gets the app. A string[] takes every word from its position on.
            // Any other parameter converts word i+1, which is null when that word is missing.
            var arguments = method.GetParameters().Select((p, i) =>
                p.ParameterType == typeof(object) ? module.Settings :
                p.ParameterType == typeof(IApplicationWrapper) ? module.App :
                p.ParameterType == typeof(string[]) ? words.Skip(i + 1).ToArray() :
                Convert.ChangeType(words.ElementAtOrDefault(i + 1), p.ParameterType)).ToArray();
            result = method.Invoke(target, arguments);
        }
    }
    catch (Exception ex)
    {
        // GetBaseException unwraps the TargetInvocationException from Invoke, so the invoked
        // method's own message is printed.
        result = ex.GetBaseException().Message;
    }
    if (result != null) Console.WriteLine(JsonSerializer.Serialize(result, json));
}

class ConsoleHost : ILogger, IRunningTasksManager
{
    public void Info(string message) => Console.WriteLine(message);

    public void Warning(string message) => Console.WriteLine($"Warning: {message}");
}
