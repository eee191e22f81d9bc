/*
 * Stand-in for the game's text, windows, commands, drawing, saving and explosions:
 * no rendering; what would be shown or drawn is kept in lists that a run can read.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
    }

    public static class Translator
    {
        public static string Translate(this string key, params object[] args)
        {
            string text = LanguageDatabase.Keyed.TryGetValue(key, out var found) ? found : key;
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }

    public abstract class Gizmo { }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public Action action;
    }

    public abstract class Window { }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public ThingDef shownItem;

        public FloatMenuOption(string label, Action action, ThingDef shownItemForIcon = null, Def thingStyle = null)
        {
            Label = label;
            this.action = action;
            shownItem = shownItemForIcon;
        }

        public void Chosen() => action?.Invoke();
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public readonly string title;

        public FloatMenu(List<FloatMenuOption> options, string title = null)
        {
            this.options = options;
            this.title = title;
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    public struct RadiusRing
    {
        public IntVec3 center;
        public float radius;
        public Color color;
    }

    public static class GenDraw
    {
        public static readonly List<RadiusRing> Rings = new List<RadiusRing>();

        public static void DrawRadiusRing(IntVec3 center, float radius) => DrawRadiusRing(center, radius, Color.white);

        public static void DrawRadiusRing(IntVec3 center, float radius, Color color)
            => Rings.Add(new RadiusRing { center = center, radius = radius, color = color });
    }

    public class PlaceWorker
    {
        public virtual void DrawGhost(ThingDef def, IntVec3 center, Rot4 rot, Color ghostCol, Thing thing = null) { }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    /// <summary>Saves a thing's ExposeData to an XML file and loads it back into a new thing of the same def.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        public static void SaveThing(Thing thing, string file)
        {
            node = new XElement("thing", new XElement("def", thing.def.defName));
            mode = LoadSaveMode.Saving;
            thing.ExposeData();
            mode = LoadSaveMode.Inactive;
            node.Save(file);
        }

        public static Thing LoadThing(string file)
        {
            node = XElement.Load(file);
            var thing = ThingMaker.MakeThing((ThingDef)PlayDataLoader.Named(node.Element("def").Value, typeof(ThingDef)));
            mode = LoadSaveMode.LoadingVars;
            thing.ExposeData();
            mode = LoadSaveMode.Inactive;
            return thing;
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.node.Add(new XElement(label, value.defName));
            if (Scribe.mode == LoadSaveMode.LoadingVars) value = (T)PlayDataLoader.Named(Scribe.node.Element(label)?.Value, typeof(T));
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(new XElement(label, value));
            if (Scribe.mode == LoadSaveMode.LoadingVars && Scribe.node.Element(label) is XElement saved)
                value = (T)Convert.ChangeType(saved.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public struct Explosion
    {
        public IntVec3 center;
        public float radius;
        public DamageDef damType;
        public Thing instigator;
        public int damAmount;
    }

    public static class GenExplosion
    {
        public static readonly List<Explosion> Explosions = new List<Explosion>();

        /// <summary>
        /// This stub records only the centre, radius, damage def, instigator and amount and ignores
        /// every other argument, unlike the game, which uses them for the blast, its sound, spawned
        /// things, gas and fire.
        /// </summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount = -1, float armorPenetration = -1f, SoundDef explosionSound = null,
            ThingDef postExplosionSpawnThingDef = null, float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1,
            GasType? postExplosionGasType = null, bool applyDamageToExplosionCellsNeighbors = false,
            ThingDef preExplosionSpawnThingDef = null, float preExplosionSpawnChance = 0f, int preExplosionSpawnThingCount = 1,
            float chanceToStartFire = 0f, bool damageFalloff = false,
            ThingDef preExplosionSpawnSingleThingDef = null, ThingDef postExplosionSpawnSingleThingDef = null)
            => Explosions.Add(new Explosion { center = center, radius = radius, damType = damType, instigator = instigator, damAmount = damAmount });
    }
}
