/*
 * Runs the ModUtils calls a mod would make, once, as a console program: it registers a mod and a
 * status callback, registers a config template and prints the config then reported, extracts two
 * resources into ./extracted and lists the folder, and prints a nested BSONObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eco.Shared.Serialization;
using Newtonsoft.Json.Linq;
using utils;

namespace example
{
    /// <summary>
    /// What a mod does on the game server; the server's own part is played by the stand-in in stubs/EcoServer.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Made first so addConfigFile has a folder to write its template into and to read a
            // user's .mod file from.
            Directory.CreateDirectory("Configs");
            ModUtils.addMod(new ModInfo("ExampleMod", "1.0", "Example Author"));
            // The lambda runs on each lookup, not here, so the time shown is when the callback is
            // read.
            ModUtils.addModCallback("ExampleStatus", () => "up since " + DateTime.Now.ToString("HH:mm:ss"));

            ModUtils.addConfigFile("example", new JObject { ["greeting"] = "Hello", ["maxPlayers"] = 10 });
            Console.WriteLine("Config (./Configs/example.mod wins over the template): " + ModUtils.getConfigFile("example"));

            Directory.CreateDirectory("extracted");
            // Keys are the file names written into the folder; the value ending in .compressed
            // comes out inflated, as UtilsTests checks.
            ModUtils.ExtractResource(new Dictionary<String, String> { ["0Harmony.dll"] = "0Harmony.dll", ["placeholder.txt"] = "placeholder.txt.compressed" }, "extracted");
            foreach (String file in Directory.GetFiles("extracted"))
            {
                Console.WriteLine("Extracted: " + file);
            }

            BSONObject world = new BSONObject();
            world["Size"] = "72x72";
            BSONObject serverData = new BSONObject();
            serverData["Description"] = "An example server";
            serverData["World"] = world;
            Console.WriteLine("Server data: " + serverData);
        }
    }
}
