/*
 * Collects mod descriptions and named string callbacks in static state, and on first use of
 * ModUtils installs a Harmony prefix on BSONObject.ToStringIndented that writes them into every
 * outermost object it prints. Mods register with addMod and addModCallback, and the callbacks run
 * again at each top-level print. The same class also wraps Harmony prefix and postfix patching and
 * swaps runtime data between two method handles. It extracts embedded resources to disk, inflating
 * Deflate-compressed ones first, and caches JSON configs from ./Configs for getConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using System.IO.Compression;
using System.Threading;
using System.Security;
using Eco.Gameplay.Players;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace utils
{
    /// <summary>
    /// Plain holder for one mod's description; the prefix formats each instance as "Name Version
    /// (Author)".
    /// </summary>
    public class ModInfo
    {
        public String Name, Version, Author;
        public ModInfo(String Name, String Version, String Author)
        {
            this.Name = Name;
            this.Version = Version;
            this.Author = Author;
        }
    }

    public static class ModUtils
    {
        /// <summary>
        /// Registration order is kept, so the "Mods" entry lists mods in the order addMod was
        /// called.
        /// </summary>
        private static List<ModInfo> allMods = new List<ModInfo>();
        /// <summary>
        /// Keys become entry names on the printed outermost BSON object and values produce each
        /// entry's text; a duplicate key is rejected by Dictionary.Add with an ArgumentException.
        /// </summary>
        private static Dictionary<String, Func<String>> customModString = new Dictionary<String, Func<String>>();
        /// <summary>
        /// Maps a config name to its loaded JSON, either the file's contents or the template when
        /// no file exists yet.
        /// </summary>
        private static Dictionary<String, JToken> modConfigs = new Dictionary<String, JToken>();
        public const int version = 1;
        private static bool debug = false;
        /// <summary>
        /// Runs before any other ModUtils member is touched, so the ToStringIndented prefix is
        /// installed as soon as any mod calls addMod or reads a config.
        /// </summary>
        static ModUtils()
        {
            // Picks the overload taking (int, HashSet<BSONValue>) by its exact parameter types;
            // the first int is the one the prefix reads as indentLevel.
            MethodInfo ToStringIndentedFunc = typeof(Eco.Shared.Serialization.BSONObject).GetMethod("ToStringIndented", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(HashSet<Eco.Shared.Serialization.BSONValue>) }, null);
            MethodInfo ToStringIndentedFuncInject = typeof(ModUtils).GetMethod("ToStringIndentedInj", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            PrintDebugLine("Replace called!");
            try
            {
                addFuncToFront(ToStringIndentedFunc, ToStringIndentedFuncInject);

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured adding prefix: " + e.Message);
                // Rethrowing from a static constructor surfaces as a TypeInitializationException,
                // and ModUtils then stays unusable for the rest of the process.
                throw;
            }
        }
        public static void addMod(ModInfo info)
        {
            allMods.Add(info);
        }
        public static void addModCallback(String commandString,Func<string> callbackFunc)
        {
            customModString.Add(commandString, callbackFunc);
        }

        /// <summary>
        /// Returns null for an unregistered name; otherwise the callback runs anew on every call,
        /// so its text can change between prints.
        /// </summary>
        public static String getModCallbackString(String commandString)
        {
            if (customModString.ContainsKey(commandString))
            {
                return customModString[commandString].Invoke();
            }
            return null;
        }

        /// <summary>
        /// Copies the keys into a new list, so the prefix can loop over it even if a callback
        /// registers another command meanwhile.
        /// </summary>
        public static List<String> getAllModCallbacks()
        {
            List<String> returnList = new List<String>();
            returnList.AddRange(customModString.Keys);
            return returnList;
        }

        public static void setDebug(bool debugMode = true)
        {
            debug = debugMode;
        }

        /// <summary>
        /// Hands back the live backing list, not a copy, so a caller sees mods added later.
        /// </summary>
        public static IEnumerable<ModInfo> getAllMods()
        {
            return allMods;
        }

        /// <summary>
        /// Harmony prefix of BSONObject.ToStringIndented. The outermost object gets a "Mods" entry
        /// and one entry per mod callback, run again at every print; nested objects stay as they are.
        /// </summary>
        private static bool ToStringIndentedInj(Eco.Shared.Serialization.BSONObject __instance, int indentLevel)
        {
            if (indentLevel == 0)
            {
                // Example: mods ("A","1.0","B") and ("C","2","D") give "A 1.0 (B), C 2 (D)", and
                // this overwrites any existing "Mods" key.
                __instance["Mods"] = String.Join(", ", allMods.Select(mod => mod.Name + " " + mod.Version + " (" + mod.Author + ")"));
                foreach (String command in getAllModCallbacks())
                {
                    __instance[command] = getModCallbackString(command);
                }
            }
            // Returning true from a Harmony prefix lets the original ToStringIndented run next, so
            // it prints the entries added above.
            return true;
        }

        public static void PrintDebugLine(String output)
        {
            if (debug)
                Console.WriteLine(output);
        }
        public static void PrintDebug(String output)
        {
            if (debug)
                Console.Write(output);
        }


        public static void printTreadDebug(String message)
        {
            if (debug)
            {
                Console.WriteLine(message + " thread: " + Thread.CurrentThread.Name + " (" + Thread.CurrentThread.ManagedThreadId + ")");
            }
        }

        



        /// <summary>
        /// Each key is the output file name under outputDir and each value the manifest resource
        /// name; FileMode.Create overwrites an existing file.
        /// </summary>
        public static void ExtractResource(Dictionary<String,String> assemblyNames, String outputDir)
        {



            foreach (KeyValuePair<String,String> assemblyName in assemblyNames)
            {
                Console.WriteLine("Trying to extract: " + assemblyName.Key);
                using (Stream stream = LoadStream(assemblyName.Value))
                using (FileStream outStream = new FileStream(outputDir + "/" + assemblyName.Key, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(outStream);
                }
            }
            
        }

        private static Stream LoadStream(String fullName)
        {
            // Names ending in ".compressed" come from the loaded "EcoServer" assembly and are
            // Deflate-inflated; all other names come from the assembly running this code.
            if (fullName.EndsWith(".compressed"))
            {
                // SingleOrDefault throws if more than one loaded assembly is named "EcoServer".
                using (Stream manifestResourceStream = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "EcoServer").GetManifestResourceStream(fullName))
                using (DeflateStream decompressionStream = new DeflateStream(manifestResourceStream, CompressionMode.Decompress))
                {
                    // The memory stream outlives both using blocks and is returned, so the caller
                    // owns and disposes it, as ExtractResource does.
                    MemoryStream memStream = new MemoryStream();
                    CopyTo(decompressionStream, memStream);
                    // Rewinds after copying; without it the caller's read would start at the end
                    // and copy nothing.
                    memStream.Position = 0;
                    return memStream;
                }
            }
            else
            {
                return Assembly.GetExecutingAssembly().GetManifestResourceStream(fullName);
            }

        }

        /// <summary>
        /// Example: a 200,000-byte source is copied as 81920, 81920 and 36160 bytes, then Read
        /// returns 0 and the loop ends.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }



        /// <summary>
        /// The parameter types choose among overloads; Type.GetMethod returns null when nothing
        /// matches.
        /// </summary>
        public static MethodInfo GetMethodInfo(Type curClass,String funcName,Type[] args)
        {
            return curClass.GetMethod(funcName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        public static void addFuncToFront(Type targetClass,String targetFunc,Type[] targetArgs, Type InjectClass,String injectFunc, Type[] argsInject)
        {
            MethodInfo targetFuncRef = targetClass.GetMethod(targetFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, targetArgs, null);
            MethodInfo injectFuncRef = InjectClass.GetMethod(injectFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argsInject, null);

            addFuncToFront(targetFuncRef, injectFuncRef);
        }
        public static void addFuncToBack(Type targetClass, String targetFunc, Type[] targetArgs, Type InjectClass, String injectFunc, Type[] argsInject)
        {
            MethodInfo targetFuncRef = targetClass.GetMethod(targetFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, targetArgs, null);
            MethodInfo injectFuncRef = InjectClass.GetMethod(injectFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argsInject, null);

            addFuncToBack(targetFuncRef, injectFuncRef);
        }
        /// <summary>
        /// Installs injectFunc as a Harmony prefix that runs before targetFunc; every call builds a
        /// Harmony instance with the same id "ModUtils".
        /// </summary>
        public static void addFuncToFront(MethodInfo targetFunc, MethodInfo injectFunc)
        {
            if (debug)
            {
                Console.WriteLine("AddFuncToFront Target: " + targetFunc.Name + " Inject Function:" + injectFunc.Name);
            }
            var harmony = new Harmony("ModUtils");
            harmony.Patch(targetFunc, new HarmonyMethod(injectFunc), null, null);
            }
            /// <summary>
            /// Same as addFuncToFront, but injectFunc is installed as a postfix that runs after
            /// targetFunc returns.
            /// </summary>
            public static void addFuncToBack(MethodInfo targetFunc, MethodInfo injectFunc)
        {
            if (debug)
            {
                Console.WriteLine("AddFuncToBack Target: " + targetFunc.Name + " Inject Function:" + injectFunc.Name);
            }
            var harmony = new Harmony("ModUtils");
            harmony.Patch(targetFunc, null, new HarmonyMethod(injectFunc), null);
        }

        /// <summary>
        /// Looks the methods up by name alone, so GetMethod throws an AmbiguousMatchException if
        /// either name is overloaded; use the overload taking types then.
        /// </summary>
        public static void ReplaceFunc(Type replaceClass, String replaceFunc, Type InjectClass, String injectFunc)
        {
            MethodInfo replaceFuncRef = replaceClass.GetMethod(replaceFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo injectFuncRef = InjectClass.GetMethod(injectFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            ReplaceFunc(replaceFuncRef, injectFuncRef);
        }

        public static void ReplaceFunc(Type replaceClass, String replaceFunc, Type[] argsReplace, Type InjectClass, String injectFunc,Type[] argsInject)
        {
            MethodInfo replaceFuncRef = replaceClass.GetMethod(replaceFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argsReplace, null);
            MethodInfo injectFuncRef = InjectClass.GetMethod(injectFunc, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argsInject, null);

            ReplaceFunc(replaceFuncRef, injectFuncRef);
        }






        public static unsafe void ReplaceFunc(MethodInfo methodToReplace, MethodInfo methodToInject)
        {
            if (debug)
            {
                Console.WriteLine("ReplaceFunc Target: " + methodToReplace.Name);
                Console.WriteLine(" Inject Function: " + methodToInject.Name);
            }
            // PrepareMethod forces both methods to be compiled before their handle data is read.
            RuntimeHelpers.PrepareMethod(methodToReplace.MethodHandle);
            RuntimeHelpers.PrepareMethod(methodToInject.MethodHandle);

            // Both branches exchange the pointer-sized value 8 bytes past each handle's start:
            // int* plus 2 on 32-bit and long* plus 1 on 64-bit. Each method's entry then holds the
            // other's value.
            if (IntPtr.Size == 4)
            {
                int* inj = (int*)methodToInject.MethodHandle.Value.ToPointer() + 2;
                int* tar = (int*)methodToReplace.MethodHandle.Value.ToPointer() + 2;

                Console.WriteLine("\nVersion x86 Release\n");

                int tmp = *tar;
                *tar = *inj;
                *inj = tmp;
            }
            else
            {
                long* inj = (long*)methodToInject.MethodHandle.Value.ToPointer() + 1;
                long* tar = (long*)methodToReplace.MethodHandle.Value.ToPointer() + 1;

                Console.WriteLine("\nVersion x64 Release\n");
                long tmp = *tar;
                *tar = *inj;
                *inj = tmp;
            }
        }
        /// <summary>
        /// Returns false without touching disk when the name is already cached; otherwise it always
        /// rewrites the template file and returns true.
        /// </summary>
        public static bool addConfigFile(String fileName,JToken template)
        {
            if (modConfigs.ContainsKey(fileName))
            {
                return false;
            }
            else {
                // Example: fileName "farm" gives "./Configs/farm.mod.template" and
                // "./Configs/farm.mod", relative to the working directory.
                String templatePath = "./Configs/" + fileName + ".mod.template";
                String configPath = "./Configs/" + fileName + ".mod";

                File.WriteAllText(templatePath, template.ToString());


                // The .mod file is never created here, so until one exists the in-memory template
                // serves as the config.
                if (! File.Exists(configPath)) { 
                    modConfigs.Add(fileName, template);
                    return true;
                }
                else
                {
                    JToken readToken;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(configPath)))
                    {
                        // The file's JSON replaces the template entirely rather than being merged
                        // with it.
                        readToken = JToken.ReadFrom(reader);
                    }
                    
                    modConfigs.Add(fileName, readToken);
                    return true;

                }
               
            }
        }

        /// <summary>
        /// Returns null until addConfigFile has registered fileName.
        /// </summary>
        public static JToken getConfigFile(String fileName)
        {
            if (!modConfigs.ContainsKey(fileName))
            {
                return null;
            }
            else {
                return modConfigs[fileName];
            }
        }
    
    }
    
}
