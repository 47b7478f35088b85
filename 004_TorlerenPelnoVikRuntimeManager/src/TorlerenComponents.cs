/*
 * Maps each component type to a one-letter code used in component strings and to a localised
 * display name. The static constructor fills a table of six entries before the class is first
 * used. StringToEnum finds an entry by searching for its code, while the two EnumTo methods look
 * up an entry directly by type.
 */
using System;
using System.Collections.Generic;
using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class TorlerenComponents
    {
        #region Constructors
        static TorlerenComponents()
        {
            table = new Dictionary<TorlerenComponentEnum, ComponentStrings>();
			// StringToEnum returns the first entry whose code matches, so each code must be unique
			// in this table.
			table.Add(TorlerenComponentEnum.Client, new ComponentStrings(TorlerenComponentEnum.Client, "C", UIResources.strClient));
            table.Add(TorlerenComponentEnum.Report, new ComponentStrings(TorlerenComponentEnum.Report, "R", UIResources.strReport));
            table.Add(TorlerenComponentEnum.Alarm, new ComponentStrings(TorlerenComponentEnum.Alarm, "A", UIResources.strAlarm));
            table.Add(TorlerenComponentEnum.Trend, new ComponentStrings(TorlerenComponentEnum.Trend, "T", UIResources.strTrend));
            table.Add(TorlerenComponentEnum.IOServer, new ComponentStrings(TorlerenComponentEnum.IOServer, "I", UIResources.strIOServer));
			table.Add(TorlerenComponentEnum.Connector, new ComponentStrings(TorlerenComponentEnum.Connector, "D", UIResources.strConnector));
        }
		#endregion
  
        #region Public static methods
    	/// <summary>
    	/// A linear search that ignores case. A null string or an unknown code matches no entry and
    	/// returns UnknownComponent.
    	/// </summary>
    	public static TorlerenComponentEnum StringToEnum(string s)
		{
			TorlerenComponentEnum componentType = TorlerenComponentEnum.UnknownComponent;
			foreach (ComponentStrings componentStrings in table.Values)
			{
				if (string.Compare(componentStrings.Name, s, true) == 0)
				{
					componentType = componentStrings.Type;
					break;
				}
			}
			return componentType;
		}

		public static string EnumToString(TorlerenComponentEnum e)
		{
			// The dictionary indexer throws KeyNotFoundException for a type with no entry, such as
			// UnknownComponent.
			return table[e].Name;
		}

        public static string EnumToLocalisedString(TorlerenComponentEnum e)
        {
            // Throws for the same types as EnumToString, because the same table is used.
            return table[e].LocalisedName;
        }
		#endregion

        #region Private static variables
        private static IDictionary<TorlerenComponentEnum, ComponentStrings> table;
        #endregion
		
        /// <summary>
        /// Keeps the type, its code and its display name together so that one table serves both
        /// lookup directions.
        /// </summary>
        private struct ComponentStrings
		{
            #region Constructor
			public ComponentStrings(TorlerenComponentEnum type, string name, string localisedName)
			{
                this.Type = type;
				this.Name = name;
				this.LocalisedName = localisedName;
			}
            #endregion

            #region Instance variables
			public TorlerenComponentEnum Type;
			public string Name;
			public string LocalisedName;
            #endregion
		}
    }
}
