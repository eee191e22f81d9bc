/*
 * The mod's start: its static constructor applies every Harmony patch under the mod's id.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using DecoyDummies;
using HarmonyLib;
using Xunit;

namespace DecoyDummies.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesEveryPatchClassUnderTheModId()
        {
            RuntimeHelpers.RunClassConstructor(typeof(DecoyHarmonyInit).TypeHandle);

            var patchClasses = typeof(DecoyHarmonyInit).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
            Assert.Equal(9, patchClasses.Count);
            foreach (var patchClass in patchClasses)
            {
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
                var target = AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
                Assert.Contains("DecoyDummies.Main", Harmony.GetPatchInfo(target).Owners);
            }
        }
    }
}
