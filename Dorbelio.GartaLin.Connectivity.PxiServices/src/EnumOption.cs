/*
 * Which vendors a PXISA services tree walk covers: the vendor's own (ktOnly), everyone else's (other)
 * or all of them. KtPxiEnumServer spells the last one All; both names are the same value.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    public enum EnumOption
    {
        ktOnly,
        other,
        all,
        All = all
    }
}
