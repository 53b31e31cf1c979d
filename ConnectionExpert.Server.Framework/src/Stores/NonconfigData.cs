using System;
using System.Collections.Generic;
using System.Linq;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// Favorite setting of an instrument or address. The names are stored as text.
    /// </summary>
    public enum FavoriteValue
    {
        kNotSet,
        UseConnection,
        Unavailable,
        Favorite,
        AlwaysFavorite,
        NeverFavorite,
        Locked,
    }

    /// <summary>
    /// Settings that are not instrument configuration: product info, VISA options, driver parameters and favorites.
    /// </summary>
    public sealed class NonconfigData
    {
        private readonly Dictionary<string, string> mDorbelioInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> mVisaInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> mTulipParamInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> mInstrumentFavorites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void AddTulipParam(string name, string value) { mTulipParamInfo[name] = value; }

        public void DeleteTulipParam(string name) { mTulipParamInfo.Remove(name); }

        public string GetTulipParam(string name) { return Get(mTulipParamInfo, name, string.Empty); }

        public string[] AllTulipParamKeys() { return mTulipParamInfo.Keys.ToArray(); }

        public void AddDorbelioInfo(string name, string value) { mDorbelioInfo[name] = value; }

        public string GetDorbelioInfo(string name, string defaultValue) { return Get(mDorbelioInfo, name, defaultValue); }

        public int GetDorbelioInfo(string name, int defaultValue) { return ConfigDataRecord.ParseLeadingInt(Get(mDorbelioInfo, name, null), defaultValue); }

        public bool GetDorbelioInfo(string name, bool defaultValue) { return ConfigDataRecord.ParseBool(Get(mDorbelioInfo, name, null), defaultValue); }

        public void DeleteDorbelioInfo(string name) { mDorbelioInfo.Remove(name); }

        public string[] AllDorbelioInfoKeys() { return mDorbelioInfo.Keys.ToArray(); }

        public void AddVisaInfo(string name, string value) { mVisaInfo[name] = value; }

        public string GetVisaInfo(string name, string defaultValue) { return Get(mVisaInfo, name, defaultValue); }

        public int GetVisaInfo(string name, int defaultValue) { return ConfigDataRecord.ParseLeadingInt(Get(mVisaInfo, name, null), defaultValue); }

        public bool GetVisaInfo(string name, bool defaultValue) { return ConfigDataRecord.ParseBool(Get(mVisaInfo, name, null), defaultValue); }

        public void DeleteVisaInfo(string name) { mVisaInfo.Remove(name); }

        public string[] AllVisaInfoKeys() { return mVisaInfo.Keys.ToArray(); }

        /// <summary>
        /// Adds a favorite; a text that names no FavoriteValue is kept as not set.
        /// </summary>
        public void AddInstrumentFavorite(string name, string value)
        {
            FavoriteValue parsed;
            if (!Enum.TryParse(value, true, out parsed) || !Enum.IsDefined(typeof(FavoriteValue), parsed))
            {
                parsed = FavoriteValue.kNotSet;
            }
            mInstrumentFavorites[name] = parsed.ToString();
        }

        public void AddInstrumentFavorite(string name, FavoriteValue value) { mInstrumentFavorites[name] = value.ToString(); }

        public FavoriteValue GetInstrumentFavorite(string name, FavoriteValue defaultValue = FavoriteValue.kNotSet)
        {
            string text;
            FavoriteValue parsed;
            if (mInstrumentFavorites.TryGetValue(name, out text) && Enum.TryParse(text, true, out parsed))
            {
                return parsed;
            }
            return defaultValue;
        }

        public void DeleteInstrumentFavorite(string name) { mInstrumentFavorites.Remove(name); }

        public string[] AllInstrumentFavoriteKeys() { return mInstrumentFavorites.Keys.ToArray(); }

        private static string Get(Dictionary<string, string> map, string name, string defaultValue)
        {
            string value;
            return name != null && map.TryGetValue(name, out value) ? value : defaultValue;
        }
    }
}
