// Stand-in for the vendor skin library's Skin (Keysight.Ccl.Wsl.UI.Resources.Skins): a named
// resource dictionary that records which other skins merge into it and in what order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;

namespace Keysight.Ccl.Wsl.UI.Resources.Skins
{
    public class Skin : ResourceDictionary
    {
        private readonly List<Tuple<Type, SkinMergeOrder>> mRelationships = new List<Tuple<Type, SkinMergeOrder>>();

        public Skin(string name, SkinCategories category)
        {
            Name = name;
            Category = category;

            // A skin's own XAML (its x:Class part) is loaded when the skin is built; the skin
            // classes do not call InitializeComponent themselves.
            var connector = this as System.Windows.Markup.IComponentConnector;
            if (connector != null)
            {
                connector.InitializeComponent();
            }
        }

        public string Name { get; private set; }

        public SkinCategories Category { get; private set; }

        /// <summary>Skin types merged into this one, most general first.</summary>
        public IEnumerable<Type> RelatedSkins
        {
            get { return mRelationships.OrderBy(r => r.Item2).Select(r => r.Item1); }
        }

        public void RegisterSkinRelationship(Type skinType, SkinMergeOrder mergeOrder, SkinCompatibility compatibility, SkinMiscRelationships misc = SkinMiscRelationships.None, bool isEnabled = true)
        {
            mRelationships.RemoveAll(r => r.Item1 == skinType);
            if (isEnabled)
            {
                mRelationships.Add(Tuple.Create(skinType, mergeOrder));
            }
        }
    }

    /// <summary>The library's base skin; the stand-in carries no styles (blank placeholder).</summary>
    public class BistraSkin : Skin
    {
        public BistraSkin() : base("Bistra", SkinCategories.Framework)
        {
        }
    }
}
