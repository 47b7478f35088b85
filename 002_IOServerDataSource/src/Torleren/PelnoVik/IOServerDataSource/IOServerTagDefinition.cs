/*
 * Wraps a native ITagDefinition pointer as a platform TagDefinition. The constructor rejects a
 * null pointer and stores it before resolving the tag type and building the properties list.
 */
using System;

namespace Torleren.PelnoVik.IOServerDataSource
{
	public unsafe partial class IOServerTagDefinition : Torleren.Platform.DatasourceDevelopmentKit.TagDefinition
	{
		private ITagDefinition* pTagDef;

		public IOServerTagDefinition(Torleren.Platform.PSI.TagReference reference, ITagDefinition* pTag)
		{
			if (pTag == null)
			{
				throw new System.ArgumentNullException("Impossible to create an IOServerTagDefinition instance without a reference to an ITagDefinition object");
			}

			this.reference = reference;
			this.pTagDef = pTag;
			this.type = ResolveTagType();
			GeneratePropertiesList();
		}
	}
}
