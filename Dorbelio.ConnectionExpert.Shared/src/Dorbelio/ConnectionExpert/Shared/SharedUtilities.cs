/*
 * NonconfigData keeps four separate string dictionaries whose keys ignore case. Each has
 * add-or-replace, get-with-default, delete, and snapshot-of-keys/values methods. The int and bool
 * getters read the stored text through the string getter and parse it, falling back to the
 * caller's default when the text is missing or unreadable. Instrument favorites are normalized to
 * a FavoriteValue name when written and read. DataAccessElement and NameValueElement are small
 * holders pairing a fixed key or name with mutable data.
 */
using System;
using System.Collections.Generic;
using Dorbelio.ConnectionExpert.SharedNames;

namespace Dorbelio.ConnectionExpert.Shared
{
	public sealed class NonconfigData
	{
		public NonconfigData()
		{
		}

		public void AddTulipParam(string name, string value)
		{
			// Indexer assignment replaces any existing entry, and because the comparer ignores
			// case, "Rate" and "rate" are the same entry.
			_tulipParamInfo[name] = value;
		}

		public void DeleteTulipParam(string name)
		{
			// Deleting a name that is not present does nothing.
			if (_tulipParamInfo.ContainsKey(name))
			{
				_tulipParamInfo.Remove(name);
			}
		}

		public string GetTulipParam(string name)
		{
			if (_tulipParamInfo.ContainsKey(name))
			{
				return _tulipParamInfo[name];
			}
			// A missing name returns an empty string rather than null, so callers cannot tell it
			// apart from a name stored with an empty value.
			return string.Empty;
		}

		public string[] AllTulipParamKeys()
		{
			Dictionary<string, string>.KeyCollection keys = _tulipParamInfo.Keys;
			// Copying into a new array gives the caller a snapshot that later adds or deletes do
			// not change. Keys and values of an unchanged dictionary enumerate in the same order,
			// so index i here matches index i of AllTulipParamValues.
			string[] dest = new string[keys.Count];
			keys.CopyTo(dest, 0);
			return dest;
		}

		public string[] AllTulipParamValues()
		{
			Dictionary<string, string>.ValueCollection values = _tulipParamInfo.Values;
			string[] dest = new string[values.Count];
			values.CopyTo(dest, 0);
			return dest;
		}

		public void AddDorbelioInfo(string name, string value)
		{
			_dorbelioInfo[name] = value;
		}

		public string GetDorbelioInfo(string name, string defaultValue)
		{
			if (_dorbelioInfo.ContainsKey(name))
			{
				return _dorbelioInfo[name];
			}
			return defaultValue;
		}

		public int GetDorbelioInfo(string name, int defaultValue)
		{
			// The default is turned into text so that a missing name goes through the same parse
			// path. For example, "250 ms" gives 250, "0x1F" gives 31, and "abc" gives
			// defaultValue.
			return ParseLeadingInt(GetDorbelioInfo(name, defaultValue.ToString()), defaultValue);
		}

		public bool GetDorbelioInfo(string name, bool defaultValue)
		{
			string valueAsString = GetDorbelioInfo(name, defaultValue.ToString());
			// A name stored with an empty value yields the default instead of false.
			if (string.IsNullOrEmpty(valueAsString))
			{
				return defaultValue;
			}

			bool result = defaultValue;
			// "true" or "FALSE" are parsed directly. Otherwise the text is read as an integer
			// where nonzero means true, so "0" gives false, "5" gives true, and "yes" gives
			// defaultValue.
			if (!bool.TryParse(valueAsString, out result))
			{
				int ivalue = defaultValue ? 1 : 0;
				if (!int.TryParse(valueAsString, out ivalue))
				{
					// A failed int.TryParse leaves ivalue at 0, so the default has to be restored
					// here.
					ivalue = defaultValue ? 1 : 0;
				}
				result = ivalue != 0;
			}
			return result;
		}

		public void DeleteDorbelioInfo(string name)
		{
			if (_dorbelioInfo.ContainsKey(name))
			{
				_dorbelioInfo.Remove(name);
			}
		}

		public string[] AllDorbelioInfoKeys()
		{
			Dictionary<string, string>.KeyCollection keys = _dorbelioInfo.Keys;
			string[] dest = new string[keys.Count];
			keys.CopyTo(dest, 0);
			return dest;
		}

		public string[] AllDorbelioInfoValues()
		{
			Dictionary<string, string>.ValueCollection values = _dorbelioInfo.Values;
			string[] dest = new string[values.Count];
			values.CopyTo(dest, 0);
			return dest;
		}

		public void AddVisaInfo(string name, string value)
		{
			_visaInfo[name] = value;
		}

		public string GetVisaInfo(string name, string defaultValue)
		{
			if (_visaInfo.ContainsKey(name))
			{
				return _visaInfo[name];
			}
			return defaultValue;
		}

		public int GetVisaInfo(string name, int defaultValue)
		{
			// This works like the integer Dorbelio getter but reads the visa dictionary.
			return ParseLeadingInt(GetVisaInfo(name, defaultValue.ToString()), defaultValue);
		}

		public bool GetVisaInfo(string name, bool defaultValue)
		{
			// This follows the same bool rules as the Dorbelio getter: bool text first, then
			// nonzero integers, then the default.
			string valueAsString = GetVisaInfo(name, defaultValue.ToString());
			if (string.IsNullOrEmpty(valueAsString))
			{
				return defaultValue;
			}

			bool result = defaultValue;
			if (!bool.TryParse(valueAsString, out result))
			{
				int ivalue = defaultValue ? 1 : 0;
				if (!int.TryParse(valueAsString, out ivalue))
				{
					ivalue = defaultValue ? 1 : 0;
				}
				result = ivalue != 0;
			}
			return result;
		}

	public string[] AllVisaInfoKeys()
	{
		Dictionary<string, string>.KeyCollection keys = _visaInfo.Keys;
		string[] dest = new string[keys.Count];
		keys.CopyTo(dest, 0);
		return dest;
	}

	public string[] AllVisaInfoValues()
	{
		Dictionary<string, string>.ValueCollection values = _visaInfo.Values;
		string[] dest = new string[values.Count];
		values.CopyTo(dest, 0);
		return dest;
	}

	/// <summary>
	/// Add favorite.  If the name exists then replace it otherwise add it.
	/// </summary>
	public void AddInstrumentFavorite(string name, string value)
	{
		// The value better be one of the FavoriteValue enum names.
		FavoriteValue newValue = FavoriteValue.NotSet;
		// Matching ignores case, so "ON" stores On, while any unrecognized text, including null,
		// stores NotSet.
		if( string.Equals(FavoriteValue.On.ToString(), value, StringComparison.OrdinalIgnoreCase))
		{
			newValue = FavoriteValue.On;
		}
		else if (string.Equals(FavoriteValue.Off.ToString(), value, StringComparison.OrdinalIgnoreCase))
		{
			newValue = FavoriteValue.Off;
		}
		else
		{
			newValue = FavoriteValue.NotSet;
		}
		// Only the enum name is stored, never the caller's original text.
		_instrumentFavoritesInfo[name] = newValue.ToString();
	}

	/// <summary>
	/// Add favorite.  If the name exists then replace it otherwise add it.
	/// </summary>
	public void AddInstrumentFavorite(string name, FavoriteValue value)
	{
		// The enum value is stored by name, so GetInstrumentFavorite can match it back.
		_instrumentFavoritesInfo[name] = value.ToString();
	}

	/// <summary>
	/// Get favorite value (as a FavoriteValue object)
	/// </summary>
	public FavoriteValue GetInstrumentFavorite(string name,
		FavoriteValue defaultValue = FavoriteValue.NotSet)
	{
		// The default applies only when the name is absent. A present but unrecognized value
		// yields NotSet, not defaultValue.
		FavoriteValue result = defaultValue;
		if (_instrumentFavoritesInfo.ContainsKey(name))
		{
			string nameAsValue = _instrumentFavoritesInfo[name];
			if (string.Equals(FavoriteValue.On.ToString(), nameAsValue, StringComparison.OrdinalIgnoreCase))
			{
				result = FavoriteValue.On;
			}
			else if (string.Equals(FavoriteValue.Off.ToString(), nameAsValue, StringComparison.OrdinalIgnoreCase))
			{
				result = FavoriteValue.Off;
			}
			else
			{
				result = FavoriteValue.NotSet;
			}
		}
		return result;
	}

	/// <summary>
	/// Delete named favorite from the list.
	/// </summary>
	public void DeleteInstrumentFavorite(string name)
	{
		if (_instrumentFavoritesInfo.ContainsKey(name))
		{
			_instrumentFavoritesInfo.Remove(name);
		}
	}

	/// <summary>
	/// Get all keys
	/// </summary>
	public string[] AllInstrumentFavoriteKeys()
	{
		Dictionary<string, string>.KeyCollection keys = _instrumentFavoritesInfo.Keys;
		string[] dest = new string[keys.Count];
		keys.CopyTo(dest, 0);
		return dest;
	}

	private static int ParseInt(string value, int defaultValue)
		{
			int result = defaultValue;
			if (string.IsNullOrEmpty(value))
			{
				return result;
			}
			// A "0x" prefix switches to hex, so "0x1A" gives 26. A bare "0x" leaves an empty
			// string, which fails to parse and gives the default.
			if (value.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
			{
				if (!int.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out result))
					result = defaultValue;
			}
			else
			{
				// Decimal parsing uses the current culture's number format.
				if (!int.TryParse(value, out result))
					result = defaultValue;
			}
			return result;
		}

		/// <summary>
		/// Attempt to extract an integer from a string value.  Only the text
		/// before the first space is parsed. For example, passing in
		/// "123 ms" will return 123 as an integer value.
		/// </summary>
		private static int ParseLeadingInt(string value, int defaultValue)
		{
			int result = defaultValue;
			if (string.IsNullOrEmpty(value))
			{
				return result;
			}

			// Only text before the first space is parsed. A value with a leading space gives index
			// 0, an empty substring, and therefore the default.
			int index = value.IndexOf(" ");
			if (index < 0)
			{
				index = value.Length;
			}
			result = ParseInt(value.Substring(0, index), defaultValue);
			return result;
		}

		/// <summary>
		/// Every lookup in the class depends on these comparers ignoring case.
		/// </summary>
		private Dictionary<string, string> _dorbelioInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, string> _visaInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, string> _tulipParamInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, string> _instrumentFavoritesInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Holds a key fixed at construction plus a mutable type string and property dictionary. A
	/// dictionary assigned through Properties keeps its own comparer, so lookups are
	/// case-insensitive only if that dictionary was built that way.
	/// </summary>
	public sealed class DataAccessElement
	{
		public DataAccessElement(string key)
		{
			_key = key;
		}

		public string Key
		{
			get
			{
				return _key;
			}
		}

		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		public Dictionary<string, string> Properties
		{
			get
			{
				return _properties;
			}
			set
			{
				_properties = value;
			}
		}

		private string _key = string.Empty;
		private string _type = string.Empty;
		/// <summary>
		/// The initial property dictionary matches keys regardless of case.
		/// </summary>
		private Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Pairs a name fixed at construction with a value that can be replaced later.
	/// </summary>
	public sealed class NameValueElement
	{
		public NameValueElement(string name, string value)
		{
			_name = name;
			_value = value;
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public string Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}

		private string _name = string.Empty;
		private string _value = string.Empty;
	}
}
