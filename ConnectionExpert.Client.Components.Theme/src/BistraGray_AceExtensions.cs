/*
 * Defines a skin with no layers of its own that attaches itself at L5 to the BistraGray instance
 * held by SkinManager.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Extension skin layered onto the gray version of bistra.
    /// </summary>
    public partial class BistraGray_AceExtensions : Skin
    {
        /// <summary>
        /// Construct the skin
        /// </summary>
        public BistraGray_AceExtensions() : base("BistraGray_AceExtensions", SkinCategories.WdXd)
        {
            // Register as an extension of the gray version of bistra
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(BistraGray));

            // The lookup result is not checked for null, so BistraGray must be registered before
            // this constructor runs, or the call throws.
            skin.RegisterSkinRelationship(typeof(BistraGray_AceExtensions), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
        }
    }
}
