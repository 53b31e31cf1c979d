/*
 * Defines a skin that merges AceSharedSkin in at L1 and attaches itself as an L5 extension of the
 * SystemSkin instance.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Customizations of "SystemSkin"
    /// </summary>
    public partial class AceSystemSkin : Skin
    {
        public AceSystemSkin() : base("AceSystemSkin", SkinCategories.Deprecated)
        {
            // Establish skin relationships
            this.RegisterSkinRelationship(typeof(AceSharedSkin), SkinMergeOrder.L1, SkinCompatibility.DesignedAlongside);

            // The result is used without a null check, so SystemSkin must already be known to
            // SkinManager when this skin is built.
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(SystemSkin));
            skin.RegisterSkinRelationship(typeof(AceSystemSkin), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
        }
    }
}
