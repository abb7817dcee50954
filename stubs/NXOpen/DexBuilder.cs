// Stand-in for Siemens NX's NXOpen.DexBuilder: a data-exchange (translator) builder.
namespace NXOpen
{
    public abstract class DexBuilder : Builder
    {
        /// <summary>Whether Commit waits for the translator to finish; the translators here always finish first.</summary>
        public bool ProcessHoldFlag { get; set; }
    }
}
