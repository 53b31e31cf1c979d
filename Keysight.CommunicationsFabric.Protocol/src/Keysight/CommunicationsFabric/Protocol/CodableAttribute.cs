/*
 * Declares an assembly-level attribute that holds three values: a factory type, a name and an
 * instance type. They are fixed at construction through private setters and can only be read
 * afterwards.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// Several instances may be applied to the same assembly, each carrying its own three values.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
	internal sealed class CodableAttribute : Attribute
	{
		private Type _codableMapFactoryType;

		private string _codableName;

		private Type _codableInstanceType;

		public Type CodableMapFactoryType
		{
			get
			{
				return this._codableMapFactoryType;
			}
			private set
			{
				this._codableMapFactoryType = value;
			}
		}

		public string CodableName
		{
			get
			{
				return this._codableName;
			}
			private set
			{
				this._codableName = value;
			}
		}

		public Type CodableInstanceType
		{
			get
			{
				return this._codableInstanceType;
			}
			private set
			{
				this._codableInstanceType = value;
			}
		}

		public CodableAttribute(Type codableMapFactoryType, string codableName, Type codableInstanceType)
		{
			this.CodableMapFactoryType = codableMapFactoryType;
			this.CodableName = codableName;
			this.CodableInstanceType = codableInstanceType;
		}
	}
}
