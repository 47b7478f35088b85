using System.Collections.Generic;
using Torleren.Platform.PSI;

namespace Torleren.PelnoVik.IOServerDataSource
{
	public unsafe partial class IOServerTagDefinition
	{
		/// <summary>
		/// The value type of the native definition; an array size above 0 makes it an array.
		/// </summary>
		private TypeDescriptor ResolveTagType()
		{
			int arraySize = pTagDef->GetArraySize();
			return arraySize > 0 ? new TypeDescriptor(pTagDef->GetValueType(), arraySize) : new TypeDescriptor(pTagDef->GetValueType());
		}

		/// <summary>
		/// Each property of the native definition becomes a text property under its number.
		/// </summary>
		private void GeneratePropertiesList()
		{
			foreach (KeyValuePair<ushort, string> property in pTagDef->GetProperties())
			{
				this.properties[(PropertyId)property.Key] = new PSIValue<string>(property.Value);
			}
		}
	}
}
