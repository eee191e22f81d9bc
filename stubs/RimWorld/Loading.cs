/*
 * Stand-in for the game's start: loads the host's own defs, then each mod folder (Assemblies/*.dll,
 * Defs/**.xml read by field name, Languages/English/Keyed/*.xml), binds the [DefOf] classes, runs the
 * [StaticConstructorOnStartup] classes; and builds a map from a text file with a legend of defNames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public static class PlayDataLoader
    {
        public static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(Def).Assembly };
        public static readonly List<Def> Defs = new List<Def>();
        private static readonly List<Action> crossRefs = new List<Action>();

        /// <summary>Loads the host's defs and the given mod folders, in order, as the game does at its start.</summary>
        public static void LoadAllPlayData(params string[] modFolders)
        {
            using (var stream = typeof(Def).Assembly.GetManifestResourceStream("HostDefs.xml"))
                LoadDefs(XDocument.Load(stream));
            foreach (var folder in modFolders)
            {
                foreach (var dll in Files(folder, "Assemblies", "*.dll"))
                {
                    Assembly assembly;
                    try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                    catch (FileNotFoundException) { assembly = Assembly.LoadFrom(dll); }
                    Assemblies.Add(assembly);
                }
                foreach (var file in Files(folder, "Defs", "*.xml")) LoadDefs(XDocument.Load(file));
                foreach (var file in Files(folder, Path.Combine("Languages", "English", "Keyed"), "*.xml"))
                    foreach (var entry in XDocument.Load(file).Root.Elements())
                        LanguageDatabase.Keyed[entry.Name.LocalName] = entry.Value;
            }
            crossRefs.ForEach(resolve => resolve());
            crossRefs.Clear();
            foreach (var type in Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, Named(field.Name, field.FieldType));
            foreach (var type in Assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>
        /// Gives null when no def matches, so an unknown name leaves a DefOf field or
        /// cross-reference null with no message. The game logs an error in that case.
        /// </summary>
        public static Def Named(string defName, Type type) => Defs.FirstOrDefault(d => d.defName == defName && type.IsInstanceOfType(d));

        private static IEnumerable<string> Files(string folder, string sub, string pattern)
        {
            string dir = Path.Combine(folder, sub);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();
        }

        private static Type TypeNamed(string name) =>
            Assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name || t.Name == name);

        private static void LoadDefs(XDocument doc)
        {
            // Only top-level elements that name a Def type are read, and ParentName inheritance is
            // not supported, unlike the game's def loader.
            foreach (var element in doc.Root.Elements())
                if (TypeNamed(element.Name.LocalName) is Type type && typeof(Def).IsAssignableFrom(type))
                    Defs.Add((Def)ReadObject(element, type));
        }

        private static object ReadObject(XElement element, Type type)
        {
            if (element.Attribute("Class") is XAttribute cls) type = TypeNamed(cls.Value);
            object obj = Activator.CreateInstance(type);
            foreach (var child in element.Elements())
            {
                var field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // XML elements with no matching field are skipped silently, while the game reports
                // them as XML errors.
                if (field == null) continue;
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                    crossRefs.Add(() => field.SetValue(obj, Named(child.Value.Trim(), field.FieldType)));
                else
                    field.SetValue(obj, ReadValue(child, field.FieldType));
            }
            return obj;
        }

        private static object ReadValue(XElement element, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            string text = element.Value.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return TypeNamed(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                foreach (var li in element.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Add(null);
                        crossRefs.Add(() => list[index] = Named(li.Value.Trim(), itemType));
                    }
                    else list.Add(ReadValue(li, itemType));
                }
                return list;
            }
            return ReadObject(element, type);
        }
    }

    public static class MapGenerator
    {
        public static readonly Faction HostileFaction = new Faction { hostileToPlayer = true };

        /// <summary>
        /// Builds a map from a text file: "legend:" lines "letter defName [hostile] [gun] [count]", then "map:"
        /// and one character a cell, the top line the map's north edge. Buildings and pawns are the player's
        /// unless hostile; walls and items belong to no one.
        /// </summary>
        public static Map GenerateMap(string file)
        {
            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("//")).ToList();
            int mapStart = lines.IndexOf("map:");
            var legend = lines.Skip(1).Take(mapStart - 1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(parts => parts[0][0]);
            var rows = lines.Skip(mapStart + 1).ToList();
            var map = new Map(rows.Max(r => r.Length), rows.Count);
            for (int row = 0; row < rows.Count; row++)
                for (int x = 0; x < rows[row].Length; x++)
                {
                    if (!legend.TryGetValue(rows[row][x], out var entry)) continue;
                    var def = (ThingDef)PlayDataLoader.Named(entry[1], typeof(ThingDef));
                    var thing = ThingMaker.MakeThing(def);
                    if (def.category == ThingCategory.Item) thing.stackCount = entry.Skip(2).Select(w => int.TryParse(w, out int n) ? n : 1).DefaultIfEmpty(1).Max();
                    else if (def.category != ThingCategory.None) thing.SetFaction(entry.Contains("hostile") ? HostileFaction : Faction.OfPlayer);
                    if (thing is Pawn pawn) pawn.carriesGun = entry.Contains("gun");
                    GenSpawn.Spawn(thing, new IntVec3(x, 0, rows.Count - 1 - row), map);
                }
            map.FinalizeInit();
            return map;
        }
    }
}
