/*
 * A loaded decoy's shell detonating when the decoy is killed, in the order of the CombatExtended
 * projectile, the CombatExtended explosive comp and the vanilla comp, and ringed in that order; a
 * deconstructed one dropping it; and CombatExtended ammo loaded.
 */
using System.Collections;
using System.Linq;
using Verse;
using Xunit;

namespace DecoyDummies.Tests
{
    public class DetonationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test reads this map file again and
        /// starts on its own map.
        /// </summary>
        private readonly Map map = TestGame.MapFrom("tests/Maps/ce.map");
        /// <summary>
        /// Single throws unless the colonist building list holds exactly one decoy, and the list is
        /// queried again on every read.
        /// </summary>
        private Building_DecoyBase Decoy => map.listerBuildings.allBuildingsColonist.OfType<Building_DecoyBase>().Single();
        /// <summary>
        /// Read by reflection from the static Thrown field of CombatExtended.CompFragments, so
        /// GetValue takes null; if no loaded assembly has that type, GetTypeInAnyAssembly gives
        /// null and this line throws.
        /// </summary>
        private static IList Thrown =>
            (IList)GenTypes.GetTypeInAnyAssembly("CombatExtended.CompFragments").GetField("Thrown").GetValue(null);

        public DetonationTests()
        {
            // These lists are static and outlive each test, so they are emptied before each one.
            GenExplosion.Explosions.Clear();
            Thrown.Clear();
        }

        private Explosion KillLoadedWith(string shellDefName)
        {
            Decoy.TryGetComp<CompShellHolder>().LoadShell(TestGame.Def(shellDefName), 1);
            // Kept before the kill because Decoy queries the lister again, and the assertions
            // below need this same instance.
            var decoy = Decoy;
            decoy.Kill();
            // The kill must make exactly one explosion, with the decoy as instigator and its cell
            // as centre.
            var explosion = Assert.Single(GenExplosion.Explosions);
            Assert.Equal(decoy, explosion.instigator);
            Assert.Equal(decoy.Position, explosion.center);
            return explosion;
        }

        [Fact]
        public void KilledLoadedDecoyExplodesItsShellAndDeconstructedDropsIt()
        {
            var decoyDef = Decoy.def;
            var explosion = KillLoadedWith("Shell_HighExplosive");
            Assert.Equal(1.9f, explosion.radius);
            Assert.Equal("Bomb", explosion.damType.defName);

            GenExplosion.Explosions.Clear();
            // A second decoy of the same def is spawned at (3,0,0) and loaded with 2 shells, so
            // the deconstruct case starts without the first decoy's state.
            var decoy = (Building_DecoyBase)GenSpawn.Spawn(ThingMaker.MakeThing(decoyDef), new IntVec3(3, 0, 0), map);
            var shellDef = TestGame.Def("Shell_HighExplosive");
            decoy.TryGetComp<CompShellHolder>().LoadShell(shellDef, 2);
            decoy.Destroy(DestroyMode.Deconstruct);
            Assert.Empty(GenExplosion.Explosions);
            // Deconstruction makes no explosion and leaves one stack holding both loaded shells.
            Assert.Equal(2, Assert.Single(map.listerThings.ThingsOfDef(shellDef)).stackCount);
        }

        [Fact]
        public void CombatExtendedProjectileComesFirstWithFragmentsThrownFirst()
        {
            var explosion = KillLoadedWith("Ammo_81mmMortar_HE");
            Assert.Equal(3.5f, explosion.radius);
            // The CombatExtended mortar round gives radius 3.5 and 80 damage, and exactly one
            // fragment throw is recorded.
            Assert.Equal(80, explosion.damAmount);
            Assert.Single(Thrown);
        }

        [Fact]
        public void CombatExtendedExplosiveCompComesBeforeTheVanillaOne()
        {
            Decoy.TryGetComp<CompShellHolder>().LoadShell(TestGame.Def("Ammo_81mmMortar_Frag"), 1);
            GenDraw.Rings.Clear();
            Decoy.DrawExtraSelectionOverlays();
            // The ring drawn while loaded and the explosion on the kill share the 2.5 radius, and
            // only one ring is drawn.
            Assert.Equal(2.5f, Assert.Single(GenDraw.Rings).radius);
            Assert.Equal(2.5f, KillLoadedWith("Ammo_81mmMortar_Frag").radius);
            Assert.Single(Thrown);
        }

        [Fact]
        public void ShellWithNoExplosiveDataMakesNoExplosion()
        {
            Decoy.TryGetComp<CompShellHolder>().LoadShell(TestGame.Def("Bullet_Shell_HighExplosive"), 1);
            Decoy.Kill();
            // A shell def with no explosive data loaded into the decoy gives no explosion on the
            // kill.
            Assert.Empty(GenExplosion.Explosions);
        }

        [Fact]
        public void CombatExtendedMortarAmmoIsOfferedLoadedAndRingedWithItsRadius()
        {
            Find.WindowStack.Windows.Clear();
            Decoy.GetGizmos().OfType<Command_Action>().First().action();
            var option = Assert.Single(Find.WindowStack.Windows.OfType<FloatMenu>().Single().options);
            // The first Command_Action gizmo opens a float menu with exactly one option, showing
            // the ammo label and the count.
            Assert.Equal("81mm mortar shell (HE) (x4)", option.Label);

            option.Chosen();
            // After the option is chosen, 200 ticks pass before the overlays are drawn, and the
            // single ring must then show the 3.5 radius.
            for (int i = 0; i < 200; i++) Find.TickManager.DoSingleTick();
            GenDraw.Rings.Clear();
            Decoy.DrawExtraSelectionOverlays();
            Assert.Equal(3.5f, Assert.Single(GenDraw.Rings).radius);
        }
    }
}
