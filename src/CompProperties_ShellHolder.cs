/*
 * Comp properties that make a def's comp entry create a CompShellHolder.
 */
using Verse;
namespace DecoyDummies
{
    public class CompProperties_ShellHolder : CompProperties
    {
        public CompProperties_ShellHolder()
        {
            compClass = typeof(CompShellHolder);
        }
    }
}
