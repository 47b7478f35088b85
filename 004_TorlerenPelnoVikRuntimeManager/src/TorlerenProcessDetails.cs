/*
 * Describes one runtime process by CPU, process ID, process type and a list of components, and
 * decides whether two descriptions name the same process. IsMatchProcess requires the same type
 * and the same component count, and each side must contain every component of the other. Contains
 * compares components through TorlerenComponent.Equals, so a type plus a name that matches
 * ignoring case counts as a match.
 */
using System.Collections.Generic;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class TorlerenProcessDetails
    {
        public TorlerenProcessDetails(int cpu, int processId, TorlerenProcessType type)
        {
            this.cpu = cpu;
            this.processId = processId;
            this.type = type;
        }

        public int Cpu
        {
            get
            {
                return cpu;
            }
            set
            {
                cpu = value;
            }
        }

        public int ProcessId
        {
            get
            {
                return processId;
            }
            set
            {
                processId = value;
            }
        }

        public TorlerenProcessType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// The list is created on first read, so it is never null; callers may add to it directly
        /// as well as through AddComponent.
        /// </summary>
        public List<TorlerenComponent> Components
        {
            get
            {
                if (components == null)
                {
                    components = new List<TorlerenComponent>();
                }
                return components;
            }
        }

        public void AddComponent(TorlerenComponent component)
        {
            // A null component is ignored, so Contains never meets a null entry added here.
            if (component != null)
            {
                Components.Add(component);
            }
        }

        public bool IsMatchProcess(TorlerenProcessDetails p)
        {
            bool isMatch = false;

            // Comparing counts first lets most mismatches return early. Worked example: this holds
            // [C:a, C:a] and p holds [C:a, R:b]; the counts are equal, but R:b is not found here,
            // so the first loop gives false.
            if (p != null && this.Type == p.Type && this.Components.Count == p.Components.Count)
            {
                isMatch = true;

                foreach (TorlerenComponent component in p.Components)
                {
                    if (!this.Contains(component))
                    {
                        isMatch = false;
                        break;
                    }
                }

                // The reverse check catches components present only on this side, such as R:b when
                // the roles of the two lists are swapped.
                if (isMatch)
                {
                    foreach (TorlerenComponent component in this.Components)
                    {
                        if (!p.Contains(component))
                        {
                            isMatch = false;
                            break;
                        }
                    }
                }
            }

            return isMatch;
        }

        public bool Contains(TorlerenComponent component)
        {
            bool matched = false;
            // A null component never matches and returns false.
            if (component != null)
            {
                foreach (TorlerenComponent c in Components)
                {
                    if (component.Equals(c))
                    {
                        matched = true;
                        break;
                    }
                }
            }
            return matched;
        }

        #region Instance variables
        int cpu;
        int processId;
        TorlerenProcessType type;
        List<TorlerenComponent> components;
        #endregion
    }
}
