/*
 * Defines the skin named "Rainbow" in the RainbowColorTheme category. It registers AlvaSkin at
 * merge order Lb0 as advisory and, unlike the other skins here, touches no instance held by
 * SkinManager.
 */
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    public partial class BistraRainbow : Skin
    {
        /// <summary>
        /// Construct the skin
        /// </summary>
        public BistraRainbow() : base("Rainbow", SkinCategories.RainbowColorTheme)
        {
            this.RegisterSkinRelationship(typeof(AlvaSkin), SkinMergeOrder.Lb0, SkinCompatibility.Advisory);
        }
    }
}
