/*
 * Typed DataSet behind UserSettings: one table "Settings" of Name (primary key) and Value strings,
 * read from and written to UserSettings.xml with its schema.
 */
using System;
using System.Data;

namespace Agilent.GartaLin.Connectivity
{
	public class SettingsData : DataSet
	{
		public SettingsData()
		{
			DataSetName = "SettingsData";
			// The table has to be added here, because Settings finds it by the name "Settings" and
			// casts it.
			Tables.Add(new SettingsDataTable());
		}

		public SettingsDataTable Settings
		{
			get { return (SettingsDataTable)Tables["Settings"]; }
		}

		public class SettingsDataTable : DataTable
		{
			public SettingsDataTable() : base("Settings")
			{
				DataColumn name = Columns.Add("Name", typeof(string));
				Columns.Add("Value", typeof(string));
				// Name as primary key is what lets FindByName use Rows.Find, and a second row with
				// an existing name is rejected by the key constraint.
				PrimaryKey = new DataColumn[] { name };
			}

			protected override Type GetRowType() { return typeof(SettingsRow); }

			/// <summary>
			/// Together with GetRowType, this makes NewRow build a SettingsRow, so the cast in
			/// AddSettingsRow holds.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new SettingsRow(builder); }

			public SettingsRow FindByName(string Name) { return (SettingsRow)Rows.Find(Name); }

			public SettingsRow AddSettingsRow(string Name, string Value)
			{
				SettingsRow row = (SettingsRow)NewRow();
				row["Name"] = Name;
				row["Value"] = Value;
				Rows.Add(row);
				return row;
			}

			public void RemoveSettingsRow(SettingsRow row) { Rows.Remove(row); }
		}

		public class SettingsRow : DataRow
		{
			internal SettingsRow(DataRowBuilder builder) : base(builder) { }

			public string Value
			{
				get { return (string)this["Value"]; }
				set { this["Value"] = value; }
			}
		}
	}
}
