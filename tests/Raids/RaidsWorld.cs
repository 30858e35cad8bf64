using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>What the caravan and raid tests do again and again: a base of their own, read back positions.</summary>
    internal static class RaidsWorld
    {
        /// <summary>A workbench and a storage table at (x, z), the player beside them.</summary>
        public static void Base(HostFixture host, int x, int z)
        {
            host.Run($"goto {x} {z}");
            Assert.Contains("placed piece_workbench", host.Run("place piece_workbench 3"));
            Assert.Contains("placed LC_StorageTable", host.Run("place LC_StorageTable 1"));
        }

        /// <summary>Takes down the base at (x, z), so later tests find no table there.</summary>
        public static void Clear(HostFixture host, int x, int z)
        {
            host.Run($"goto {x} {z}");
            foreach (string piece in new[] { "LC_StorageTable", "piece_workbench", "LC_ContractBoard" })
            {
                string look = host.Run("look " + piece);
                if (look.Contains("looking at") && Vector3.Distance(At(look), new Vector3(x, 32f, z)) < 10f)
                    host.Run("remove");
            }
        }

        /// <summary>Takes every item of these names (the game's $item_ names) out of the player's inventory.</summary>
        public static void Empty(params string[] names)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            foreach (string name in names) inventory.RemoveItem(name, inventory.CountItems(name));
        }

        /// <summary>What an action prints.</summary>
        public static string Capture(Action action)
        {
            var log = new System.IO.StringWriter();
            System.IO.TextWriter old = System.Console.Out;
            System.Console.SetOut(log);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>The first "at (x, y, z)" of a text.</summary>
        public static Vector3 At(string text)
        {
            Match m = Regex.Match(text, @"at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(m.Success, text);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        public static int Number(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern);
            Assert.True(m.Success, pattern + " in " + text);
            return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>A type of the plug-in, for the few rules the host cannot reach.</summary>
        public static Type Src(string name) => typeof(Plugin).Assembly.GetType("ValdeTra." + name, true);

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);
        }

        public static object Get(object target, string member)
        {
            Type type = target as Type ?? target.GetType();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            object self = target is Type ? null : target;
            FieldInfo field = type.GetField(member, all);
            return field != null ? field.GetValue(self) : type.GetProperty(member, all).GetValue(self);
        }
    }
}
