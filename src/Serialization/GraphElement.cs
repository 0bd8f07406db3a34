/*
 * Stores graph element settings in a dictionary keyed by string, where each typed getter returns a
 * default (empty string, false or 0) for a missing key. InputNodeData uses it to hold an input
 * node's name, range, default value and unit flag, and Clone returns a copy with its own
 * dictionary.
 */
using System.Collections.Generic;

namespace ViperEngine.Serialization
{
    public class GraphElement
    {
        /// <summary>
        /// Values are stored boxed and each getter casts to its own type, so reading a key through
        /// a getter of a different type throws InvalidCastException.
        /// </summary>
        protected IDictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// A null or empty string removes the key instead of being stored, so unset and empty
        /// values both read back as an empty string.
        /// </summary>
        protected void SetStringProperty(string key, string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                if (Properties.ContainsKey(key))
                {
                    Properties.Remove(key);
                }
            }
            else
            {
                Properties[key] = property;
            }
        }

        protected string GetStringProperty(string key)
        {
            if (!Properties.ContainsKey(key))
            {
                return "";
            }

            return (string)Properties[key];
        }

        protected bool GetBoolProperty(string key)
        {
            if (!Properties.ContainsKey(key))
            {
                return false;
            }

            return (bool)Properties[key];
        }

        protected double GetDoubleProperty(string key)
        {
            if (!Properties.ContainsKey(key))
            {
                return 0.0;
            }

            return (double)Properties[key];
        }

        protected int GetIntProperty(string key)
        {
            if (!Properties.ContainsKey(key))
            {
                return 0;
            }

            return (int)Properties[key];
        }
    }

    public class InputNodeData : GraphElement
    {
        public InputNodeData()
        {
        }

        /// <summary>
        /// Copies the entries into a new dictionary, so later setter calls on the clone or on the
        /// original do not change the other.
        /// </summary>
        public InputNodeData Clone()
        {
            return new InputNodeData
                   {
                       Properties = new Dictionary<string, object>(Properties)
                   };
        }

        public void SetName(string name)
        {
            SetStringProperty(PropertyNames.InputNodeDataName, name);
        }

        public string GetName()
        {
            return GetStringProperty(PropertyNames.InputNodeDataName);
        }

        public void SetMin(string min)
        {
            SetStringProperty(PropertyNames.InputNodeDataMin, min);
        }

        public string GetMin()
        {
            return GetStringProperty(PropertyNames.InputNodeDataMin);
        }


        public void SetMax(string max)
        {
            SetStringProperty(PropertyNames.InputNodeDataMax, max);
        }

        public string GetMax()
        {
            return GetStringProperty(PropertyNames.InputNodeDataMax);
        }

        public void SetValue(string value)
        {
            SetStringProperty(PropertyNames.InputNodeDataValue, value);
        }

        public string GetValue()
        {
            return GetStringProperty(PropertyNames.InputNodeDataValue);
        }

        /// <summary>
        /// Unlike the string setters, this stores false as an entry rather than removing the key;
        /// reading it back gives the same result as a missing key.
        /// </summary>
        public void SetUseSystemUnits(bool useSystemUnits)
        {
            Properties[PropertyNames.InputNodeDataSystemUnits] = useSystemUnits;
        }

        public bool GetUseSystemUnits()
        {
            return GetBoolProperty(PropertyNames.InputNodeDataSystemUnits);
        }
    }
}
