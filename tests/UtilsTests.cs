/*
 * Checks ModUtils from outside: the live mod list, named string callbacks, the entries added when
 * a BSONObject is printed, debug output switched by setDebug, Harmony patches picked by parameter
 * types, config files under ./Configs and resource extraction. Registrations persist across tests,
 * so each test uses names no other test registers, and Target's unpatched overloads serve as
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Eco.Shared.Serialization;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using utils;
using Xunit;

// ModUtils keeps its registries in statics and reads ./Configs: every test is in this one class, so none run in parallel.
public class UtilsTests
{
    /// <summary>
    /// NoInlining keeps a real call to each method, so a Harmony patch on it takes effect at the
    /// call sites below.
    /// </summary>
    public static class Target
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Front(int x) { return x; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Front(string s) { return s.Length; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Back(int x) { return x; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Back(string s) { return s.Length; }
        /// <summary>
        /// Prefix: setting __result and returning false makes Harmony skip the original, so the
        /// patched call gives 42 whatever the argument.
        /// </summary>
        public static bool SkipFront(ref int __result) { __result = 42; return false; }
        /// <summary>
        /// Postfix: adds 100 to the original's result, so Back("ab") gives 2 + 100 = 102.
        /// </summary>
        public static void AddToBack(ref int __result) { __result += 100; }
    }

    [Fact]
    public void AddedModsShowInTheLiveList()
    {
        // Fetched before the add, so the passing Contains shows getAllMods returns the live
        // collection, not a snapshot.
        IEnumerable<ModInfo> mods = ModUtils.getAllMods();
        ModInfo later = new ModInfo("Later", "2", "Someone");
        ModUtils.addMod(later);
        Assert.Contains(later, mods);
    }

    [Fact]
    public void CallbacksRunOnEveryCallAndAreRegisteredOnce()
    {
        int calls = 0;
        ModUtils.addModCallback("counter", () => "call " + ++calls);
        Assert.Equal("call 1", ModUtils.getModCallbackString("counter"));
        Assert.Equal("call 2", ModUtils.getModCallbackString("counter"));
        Assert.Null(ModUtils.getModCallbackString("unknown"));
        // Registering a taken name throws rather than replacing the first callback.
        Assert.Throws<ArgumentException>(() => ModUtils.addModCallback("counter", () => "again"));
        // Clearing the returned collection leaves the registration in place, so callers get a copy
        // of the names.
        ModUtils.getAllModCallbacks().Clear();
        Assert.Contains("counter", ModUtils.getAllModCallbacks());
    }

    [Fact]
    public void PrintedServerDataShowsModsAndCallbacksAtTheTopOnly()
    {
        ModUtils.addMod(new ModInfo("Printed", "1.0", "Tester"));
        int prints = 0;
        ModUtils.addModCallback("printCallback", () => "printed " + ++prints);
        BSONObject inner = new BSONObject();
        inner["name"] = "inner";
        BSONObject data = new BSONObject();
        data["Description"] = "server";
        data["inner"] = inner;

        // Printed twice, so the expected "printed 2" shows each ToString runs the callback again.
        data.ToString();
        string text = data.ToString();

        // Mods sits at two spaces, the top level; the inner name at four spaces and a single
        // "Mods" match show nested objects get no added entries.
        Assert.Contains("\n  \"Mods\": \"", text);
        Assert.Contains("Printed 1.0 (Tester)", text);
        Assert.Contains("\n  \"printCallback\": \"printed 2\"", text);
        Assert.Contains("\n    \"name\": \"inner\"", text);
        Assert.Single(Regex.Matches(text, "\"Mods\"").Cast<Match>());
    }

    [Fact]
    public void DebugOutputIsPrintedOnlyWhileDebugIsOn()
    {
        // Output is captured and the console restored in finally, so a failed assertion leaves no
        // redirect behind.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            ModUtils.PrintDebugLine("hidden");
            ModUtils.printTreadDebug("hidden");
            Assert.Equal("", output.ToString());

            ModUtils.setDebug();
            ModUtils.PrintDebug("shown ");
            ModUtils.PrintDebugLine("line");
            ModUtils.printTreadDebug("worker");
        }
        finally
        {
            ModUtils.setDebug(false);
            Console.SetOut(console);
        }
        Thread thread = Thread.CurrentThread;
        // PrintDebug adds no newline, joining "shown " and "line"; printTreadDebug prints its
        // message with the current thread's name and managed id.
        Assert.Equal("shown line" + Environment.NewLine + "worker thread: " + thread.Name + " (" + thread.ManagedThreadId + ")" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void PatchesApplyToTheOverloadChosenByArgumentTypes()
    {
        // The last array holds the prefix's parameter types; int by reference matches SkipFront's
        // ref int __result.
        ModUtils.addFuncToFront(typeof(Target), "Front", new[] { typeof(int) }, typeof(Target), "SkipFront", new[] { typeof(int).MakeByRefType() });
        Assert.Equal(42, Target.Front(1));
        Assert.Equal(2, Target.Front("ab"));

        ModUtils.addFuncToBack(ModUtils.GetMethodInfo(typeof(Target), "Back", new[] { typeof(string) }), typeof(Target).GetMethod("AddToBack"));
        Assert.Equal(102, Target.Back("ab"));
        Assert.Equal(1, Target.Back(1));
    }

    [Fact]
    public void ReplaceFuncByNameRefusesAnOverloadedName()
    {
        // Front has two overloads and no types are given, so the name alone is expected to be
        // ambiguous.
        Assert.Throws<AmbiguousMatchException>(() => ModUtils.ReplaceFunc(typeof(Target), "Front", typeof(Target), "SkipFront"));
    }

    [Fact]
    public void ConfigFilesPreferTheUsersFileAndRegisterOnce()
    {
        Directory.CreateDirectory("Configs");
        File.Delete("Configs/plain.mod");
        Assert.True(ModUtils.addConfigFile("plain", new JObject { ["speed"] = 1 }));
        Assert.Equal(1, (int)ModUtils.getConfigFile("plain")["speed"]);
        Assert.Equal(1, (int)JObject.Parse(File.ReadAllText("Configs/plain.mod.template"))["speed"]);
        // A second add of the same name returns false and keeps speed 1, not 2.
        Assert.False(ModUtils.addConfigFile("plain", new JObject { ["speed"] = 2 }));
        Assert.Equal(1, (int)ModUtils.getConfigFile("plain")["speed"]);

        File.WriteAllText("Configs/user.mod", "{ \"speed\": 5 }");
        Assert.True(ModUtils.addConfigFile("user", new JObject { ["speed"] = 1 }));
        Assert.Equal(5, (int)ModUtils.getConfigFile("user")["speed"]);

        File.WriteAllText("Configs/broken.mod", "{ \"speed\": ");
        // Unparseable user JSON makes addConfigFile throw and leaves the name unregistered, so
        // getConfigFile gives null.
        Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => ModUtils.addConfigFile("broken", new JObject()));
        Assert.Null(ModUtils.getConfigFile("broken"));
    }

    [Fact]
    public void ExtractResourceWritesPlainAndInflatedResources()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // The existing 1000 x's make the later text check show that extraction overwrites the
        // file.
        File.WriteAllText(Path.Combine(dir, "placeholder.txt"), new string('x', 1000));

        ModUtils.ExtractResource(new Dictionary<string, string> { ["0Harmony.dll"] = "0Harmony.dll", ["placeholder.txt"] = "placeholder.txt.compressed" }, dir);

        Assert.Equal(File.ReadAllBytes(typeof(Harmony).Assembly.Location), File.ReadAllBytes(Path.Combine(dir, "0Harmony.dll")));
        Assert.Equal("Placeholder for an assembly that the game server carries packed.\n", File.ReadAllText(Path.Combine(dir, "placeholder.txt")));
        Directory.Delete(dir, true);
    }
}
