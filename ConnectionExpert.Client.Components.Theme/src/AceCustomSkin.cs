/*
 * Defines a skin that merges AceSharedSkin in at L1 and registers both itself and
 * ChromeSkinFragment as L5 extensions of the BistraSkin instance.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Customizations that depend on Shared Skin and the Bistra skin
    /// </summary>
    public partial class AceCustomSkin : Skin
    {
        public AceCustomSkin() : base("AceCustomSkin", SkinCategories.ExtensionToothpick)
        {
            // Establish skin relationships
            this.RegisterSkinRelationship(typeof(AceSharedSkin), SkinMergeOrder.L1, SkinCompatibility.DesignedAlongside);

            // The lookup result is used without a null check, so BistraSkin must already be known
            // to SkinManager when this skin is built.
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(BistraSkin));
            skin.RegisterSkinRelationship(typeof(AceCustomSkin), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
            skin.RegisterSkinRelationship(typeof(ChromeSkinFragment), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
        }
    }
}
