// Stand-in for the game's console library: the command registry and the console's run of a typed line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ReflexCLI.Attributes;

namespace ReflexCLI.Attributes
{
    // Names the prefix of a class's commands.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConsoleCommandClassCustomizer : Attribute
    {
        public ConsoleCommandClassCustomizer(string prefix) { Prefix = prefix; }

        public string Prefix { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommand : Attribute
    {
        public ConsoleCommand(string name) { Name = name; }

        public string Name { get; private set; }
    }
}

namespace ReflexCLI
{
    public static class CommandRegistry
    {
        private static Dictionary<string, MethodInfo> commands;

        public static List<Assembly> assemblies { get; } = new List<Assembly>();

        // The list is built from the assemblies the first time a line is run, and again here.
        public static void Rebuild()
        {
            commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly a in assemblies)
                foreach (Type t in a.GetTypes())
                {
                    ConsoleCommandClassCustomizer c = t.GetCustomAttribute<ConsoleCommandClassCustomizer>();
                    if (c == null) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        ConsoleCommand cmd = m.GetCustomAttribute<ConsoleCommand>();
                        if (cmd != null) commands[c.Prefix + "." + cmd.Name] = m;
                    }
                }
        }

        // Runs "prefix.name arg arg" and gives the answer. An unknown command, a wrong count or an
        // argument that does not convert gets a message, and the method is not called.
        public static string Run(string line)
        {
            if (commands == null) Rebuild();
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            MethodInfo m;
            if (words.Length == 0) return "";
            if (!commands.TryGetValue(words[0], out m)) return "Unknown command: " + words[0];
            ParameterInfo[] ps = m.GetParameters();
            string usage = words[0];
            foreach (ParameterInfo p in ps) usage += " <" + p.Name + ">";
            if (words.Length - 1 != ps.Length) return "Usage: " + usage;
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                try
                {
                    args[i] = Convert.ChangeType(words[i + 1], ps[i].ParameterType, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                {
                    return "'" + words[i + 1] + "' does not convert to " + ps[i].ParameterType.Name + ". Usage: " + usage;
                }
            }
            try
            {
                return Convert.ToString(m.Invoke(null, args));
            }
            catch (TargetInvocationException e)
            {
                return "Error: " + e.InnerException.Message;
            }
        }
    }
}
