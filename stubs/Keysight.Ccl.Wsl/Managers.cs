// Stand-in for the vendor skin library's managers (Keysight.Ccl.Wsl.UI.Managers): SkinManager keeps
// the known skins, UXManager picks the active skin and colour scheme and merges the chosen skin and
// its related skins into the application resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace Keysight.Ccl.Wsl.UI.Managers
{
    public enum SkinCategories
    {
        Framework,
        ExtensionToothpick,
        Wd607Extension,
        Standard,
        Deprecated,
        WdXd,
        RainbowColorTheme,
    }

    public enum SkinMergeOrder
    {
        Lb0 = 0,
        L1 = 1,
        L4 = 4,
        L5 = 5,
        MostSpecific = 100,
    }

    public enum SkinCompatibility
    {
        Compatible,
        DesignedAlongside,
        CompatibilityLayer,
        Advisory,
    }

    public enum SkinMiscRelationships
    {
        None,
        Supersede,
        Optional,
    }

    public class SkinManager
    {
        private static readonly SkinManager instance = new SkinManager();
        private readonly List<Skin> mSkins = new List<Skin>();

        public static SkinManager Instance
        {
            get { return instance; }
        }

        public void AddSkin(Skin skin)
        {
            if (FindSkinInstance(skin.GetType()) == null)
            {
                mSkins.Add(skin);
            }
        }

        public Skin FindSkinInstance(Type skinType)
        {
            return mSkins.FirstOrDefault(s => s.GetType() == skinType);
        }

        internal Skin FindSkinByName(string name)
        {
            return mSkins.FirstOrDefault(s => s.Name == name);
        }
    }
}

namespace Keysight.Ccl.Wsl.UI
{
    using Keysight.Ccl.Wsl.UI.Managers;

    public static class UXManager
    {
        private static string skin;
        private static readonly HashSet<string> ambientSkins = new HashSet<string>();

        /// <summary>Registers the library's own base skins.</summary>
        public static void Initialize()
        {
            SkinManager.Instance.AddSkin(new BistraSkin());
        }

        public static string Skin
        {
            get { return skin; }
            set
            {
                skin = value;
                Apply();
            }
        }

        public static string ColorScheme { get; set; }

        public static void ToggleAmbientSkin(string name, bool isOn)
        {
            if (isOn)
            {
                ambientSkins.Add(name);
            }
            else
            {
                ambientSkins.Remove(name);
            }
        }

        private static void Apply()
        {
            var selected = SkinManager.Instance.FindSkinByName(skin);
            if (selected == null || Application.Current == null)
            {
                return;
            }

            var merged = Application.Current.Resources.MergedDictionaries;
            merged.Add(selected);
            foreach (Type related in selected.RelatedSkins)
            {
                var related_skin = SkinManager.Instance.FindSkinInstance(related);
                if (related_skin != null && !merged.Contains(related_skin))
                {
                    merged.Add(related_skin);
                }
            }
        }
    }
}
