/*
 * Defines a Standard-category skin that takes AnimationsSkinFragment as an optional L4
 * compatibility layer and registers nothing onto other skins.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    public partial class AceSharedSkin : Skin
    {
        public AceSharedSkin() : base("AceSharedSkin", SkinCategories.Standard)
        {
            // Establish skin relationships
            this.RegisterSkinRelationship(typeof(AnimationsSkinFragment), SkinMergeOrder.L4, SkinCompatibility.CompatibilityLayer, SkinMiscRelationships.Optional);
        }
    }
}
