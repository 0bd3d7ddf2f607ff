using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in as the loader does (through the example's Game) on a clean host.</summary>
public class Host
{
    public Game Game { get; }
    public string Dir { get; }

    public Host(bool optionsMod = false, string dir = null)
    {
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "QolTests", Guid.NewGuid().ToString("N"));
        Reset();
        Game = new Game(Dir, optionsMod);
    }

    /// <summary>Every static of the plug-in and the host back to its start value.</summary>
    public static void Reset()
    {
        foreach (Type t in new[] { typeof(QolElements.QLMain), typeof(UnityEngine.Object) }.SelectMany(a => a.Assembly.GetTypes())
            .Where(t => !t.IsGenericTypeDefinition && t.GetCustomAttribute<CompilerGeneratedAttribute>() == null))
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
            {
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
            // Reflection no longer re-runs a type initializer, so its code is called directly.
            if (t.TypeInitializer != null) { unsafe { ((delegate*<void>)t.TypeInitializer.MethodHandle.GetFunctionPointer())(); } }
        }
    }

    /// <summary>Runs script lines and returns what was printed.</summary>
    public string Do(params string[] lines)
    {
        TextWriter old = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { foreach (string line in lines) { Game.Do(line); } }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    public string Shown(string key) => Game.Snapshot().TryGetValue(key, out string v) ? v : null;

    public RoR2.CharacterBody Body => RoR2.LocalUserManager.GetFirstLocalUser().cachedBody;
}
