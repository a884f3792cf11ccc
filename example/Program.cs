/*
 * Reads host events from standard input, one a line, and plays them on the example host:
 *   spawn <prefab> <x> <z> | tame <n> | interact <n> | hover <n> | key <KeyCode> [Alt|Ctrl|Shift]
 *   pad <button> [<button>] | move <x> <z> | hit <attacker> <victim> <damage> (0 is the player)
 *   teleport <x> <z> | respawn <x> <z> | wait <seconds> | set <section>/<key>=<value> | status | quit
 * Creatures are numbered from 1 in the order they were spawned.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main()
        {
            var host = new Host();
            int shown = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    switch (a[0])
                    {
                        case "spawn": Console.WriteLine("#" + host.Spawn(a[1], F(a[2]), F(a[3])) + " " + a[1]); break;
                        case "tame": host.Tame(int.Parse(a[1])); host.Step(1); break;
                        case "interact": host.Interact(int.Parse(a[1])); break;
                        case "hover": Console.WriteLine(host.Hover(int.Parse(a[1]))); break;
                        case "key": host.Key((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true), a.Skip(2).ToArray()); break;
                        case "pad": host.Pad(a.Skip(1).ToArray()); break;
                        case "move": host.Move(F(a[1]), F(a[2])); break;
                        case "hit": host.Hit(int.Parse(a[1]), int.Parse(a[2]), F(a[3])); break;
                        case "teleport": host.Teleport(F(a[1]), F(a[2])); break;
                        case "respawn": host.Respawn(F(a[1]), F(a[2])); break;
                        case "wait": host.Wait(F(a[1])); break;
                        case "set":
                            string rest = line.Trim().Substring(4);
                            int slash = rest.IndexOf('/'), eq = rest.IndexOf('=');
                            host.Set(rest.Substring(0, slash).Trim(), rest.Substring(slash + 1, eq - slash - 1).Trim(), rest.Substring(eq + 1).Trim());
                            break;
                        case "status":
                            Console.WriteLine(host.Status());
                            foreach (string m in host.Player.Messages.Skip(shown)) Console.WriteLine("message: " + m);
                            shown = host.Player.Messages.Count;
                            break;
                        case "quit": return 0;
                        default: Console.WriteLine("unknown event: " + a[0]); break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is System.Collections.Generic.KeyNotFoundException)
                {
                    Console.WriteLine("bad event: " + e.Message);
                }
            }
            return 0;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
