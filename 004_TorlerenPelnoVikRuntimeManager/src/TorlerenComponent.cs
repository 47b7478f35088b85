/*
 * Parses and compares process roles written as "code:name". A string is valid only when it splits
 * on ':' into exactly two parts and its first part is a code in the TorlerenComponents table;
 * otherwise its type is UnknownComponent and its name is null. Two components are equal when their
 * types match and their names match ignoring case. IsSameComponents checks that two arrays have
 * the same length and that each element of the first has an equal in the second.
 */
using System;
using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// One role of a runtime process, written as "type:name", where type is a short code from
    /// TorlerenComponents.
    /// </summary>
    public class TorlerenComponent
    {
        #region Constructor
        public TorlerenComponent(string name, TorlerenComponentEnum type)
        {
            this.name = name;
            this.type = type;
        }

        public TorlerenComponent(string componentString)
        {
            // Type and name are parsed separately from the same string. An invalid string such as
            // "X:Main" gives UnknownComponent with a null name.
            this.type = TorlerenComponent.GetComponentType(componentString);
            this.name = TorlerenComponent.GetComponentName(componentString);
        }
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                return name;
            }
        }

        public TorlerenComponentEnum Type
        {
            get
            {
                return type;
            }
        }
        #endregion

        #region Static methods
        public static TorlerenComponentEnum GetComponentType(string componentString)
        {
            TorlerenComponentEnum type = TorlerenComponentEnum.UnknownComponent;

            if (componentString != null)
            {
                string[] strings = componentString.Split(':');
                // A string like "C:a:b" splits into three parts and is rejected, so a name cannot
                // contain ':'. "C:" is accepted with an empty name.
                if (strings.Length == 2)
                {
                    // The code lookup ignores case, so "c:Main" and "C:Main" give the same type.
                    type = TorlerenComponents.StringToEnum(strings[0]);
                }
            }

            return type;
        }

        public static string GetComponentName(string componentString)
        {
            string name = null;

            if (IsValidComponentString(componentString))
            {
                string[] strings = componentString.Split(':');
                name = strings[1];
            }

            return name;
        }

        public static bool IsValidComponentStrings(string[] componentStrings)
        {
            // A null or empty array is invalid. After one invalid entry the loop keeps running,
            // but the result stays false.
            bool isValid = (componentStrings != null && componentStrings.Length > 0);
            if (isValid)
            {
                foreach (string componentString in componentStrings)
                {
                    isValid = isValid && IsValidComponentString(componentString);
                }
            }
            return isValid;
        }

        public static bool IsValidComponentString(string componentString)
        {
            return GetComponentType(componentString) != TorlerenComponentEnum.UnknownComponent;
        }
        #endregion 

        #region Instance methods
        /// <summary>
        /// This overloads Equals rather than overriding object.Equals, so it runs only where it is
        /// called with a TorlerenComponent argument, as the loops in this and the details class do.
        /// </summary>
        public bool Equals(TorlerenComponent component)
        {
            return component != null && 
                this.Type == component.Type && 
                string.Equals(this.Name, component.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool IsSameComponents(TorlerenComponent[] components1, TorlerenComponent[] components2)
        {
            // A null array counts as length zero, so a null array and an empty one compare as the
            // same.
            bool isSame = ((components1 != null ? components1.Length : 0) == (components2 != null ? components2.Length : 0));
            if (isSame && components1 != null && components1.Length > 0)
            {
                // The loop stops at the first element of the first array that has no equal in the
                // second. The second array is never checked against the first.
                for (int i = 0; isSame && i < components1.Length; i++)
                {
                    isSame = false;
                    for (int j = 0; !isSame && j < components2.Length; j++)
                    {
                        isSame = components1[i].Equals(components2[j]);
                    }
                }
            }
            return isSame;
        }

        public override string ToString()
        {
            // This is the inverse of the string constructor: Client with name "Main" gives
            // "C:Main". For UnknownComponent, EnumToString finds no table entry and throws.
            return string.Format("{0}:{1}", TorlerenComponents.EnumToString(Type), name);
        }
        #endregion 

        #region Instance variables
        private string name;
        private TorlerenComponentEnum type;
        #endregion
    }
}
