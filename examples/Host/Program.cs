using ModuleShared;
using srcdsModule;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Host
{
    public class ConsoleHost : ILogger, IRunningTasksManager
    {
        public void Info(string message) => Console.WriteLine(message);

        public void Warning(string message) => Console.WriteLine($"Warning: {message}");

        public static void Main()
        {
            var host = new ConsoleHost();
            var module = new ModuleMain(host, host, new Steamcmdhelper());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    if (words[0] == "set")
                    {
                        var names = words[1].Split('.');
                        object section = module.Settings.GetType().GetField(names[0]).GetValue(module.Settings);
                        var field = section.GetType().GetField(names[1]);
                        string value = string.Join(" ", words.Skip(2));
                        if (field.GetValue(section) is Dictionary<string, string> pairs) pairs[words[2]] = string.Join(" ", words.Skip(3));
                        else field.SetValue(section, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value) : Convert.ChangeType(value, field.FieldType));
                    }
                    else if (words[0] == "Users")
                    {
                        Print(module.App.Users);
                    }
                    else
                    {
                        object target = new object[] { module.WebMethods, module.App, module.Settings }.FirstOrDefault(t => t.GetType().GetMethod(words[0]) != null);
                        var method = target?.GetType().GetMethod(words[0]) ?? throw new Exception($"Unknown command: {words[0]}");
                        var args = method.GetParameters().Select((p, i) =>
                            p.ParameterType == typeof(object) ? module.Settings :
                            p.ParameterType == typeof(IApplicationWrapper) ? module.App :
                            p.ParameterType == typeof(string[]) ? words.Skip(i + 1).ToArray() :
                            Convert.ChangeType(words.ElementAtOrDefault(i + 1), p.ParameterType)).ToArray();
                        Print(method.Invoke(target, args));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.GetBaseException().Message);
                }
            }
        }

        static void Print(object result)
        {
            if (result != null) Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
    }
}
