using PNConfiguration.Rules;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using PNConfiguration.UserTypes;
namespace PNConfiguration
{
    /// <summary>
    /// Helpers for exposing internal lists as arrays for XmlSerializer.
    /// </summary>
    public class XmlListBase
    {
        /// <summary>
        /// Returns a fresh copy; changing the returned array does not change the list.
        /// </summary>
        protected T[] ConvertFromList<T>(List<T> list)
        {
            // Copies the elements of the List<T> to a new array of type T
            T[] arrToRet = new T[list.Count];
            list.CopyTo(arrToRet);
            return arrToRet;
        }

        /// <summary>
        /// A null array leaves the list untouched instead of clearing it, so a missing XML element
        /// keeps the existing contents.
        /// </summary>
        protected void ConvertToList<T>(T[] array, List<T> list)
        {
            if (array == null)
            {
                return;
            }

            list.Clear();
            foreach (T item in array)
            {
                list.Add(item);
            }
        }
    }

    /// <summary>
    /// Tree of nodes. NodeProperty derives from this class, so each node holds both its own
    /// properties and child nodes, and every lookup recurses depth first.
    /// </summary>
    public class PNServiceConfig : XmlListBase
    {
        private List<NodeProperty> nodes;

        public PNServiceConfig()
        {
            nodes = new List<NodeProperty>();
        }

        /// <summary>
        /// The getter returns a copy, so items added to the returned array are lost; use AddNode.
        /// </summary>
        [XmlElement("node")]
        public NodeProperty[] Nodes
        {
            get
            {
                return ConvertFromList(nodes);
            }
            set
            {
                ConvertToList(value, nodes);
            }
        }

        public void AddNode(NodeProperty item)
        {
            nodes.Add(item);
        }

        /// <summary>
        /// Copies defaults into values, cloning ICloneable defaults so later edits to Value do not
        /// change DefaultValue. Properties with a null default are left as they are.
        /// </summary>
        public void RestoreDefault(bool childNodes)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.DefaultValue != null)
                    {
                        // cloning default values into proprterty values
                        if (property.DefaultValue is ICloneable)
                        {
                            property.Value = ((ICloneable)property.DefaultValue).Clone();
                        }
                        else
                        {
                            property.Value = property.DefaultValue;
                        }
                    }
                }
                if (childNodes)
                {
                    nodeProperty.RestoreDefault(childNodes);
                }
            }
        }

        /// <summary>
        /// Stops at the first invalid property, depth first, and returns its message.
        /// </summary>
        public bool IsValid(bool childNodes, out string ErrorMessage)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (!property.IsValid(out ErrorMessage))
                    {
                        return false;
                    }
                }

                if (childNodes && !nodeProperty.IsValid(childNodes, out ErrorMessage))
                {
                    return false;
                }
            }

            ErrorMessage = String.Empty;
            return true;
        }

        /// <summary>
        /// Returns the first match in depth-first order, so duplicate names deeper in the tree are
        /// never reached. Without an exact type match it tries a TypeConverter. Exceptions are
        /// logged and the search goes on.
        /// </summary>
        public bool GetValueByName<T>(string propertyName, out T retObj)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.Name == propertyName)
                    {
                        try
                        {
                            // Throws on a null Value; the surrounding catch turns that into a
                            // logged error.
                            Logger.LogDebug("(Get) Found property: " + propertyName + " (" + property.Value.GetType() + ")");
                            if (property.Value.GetType() == typeof(T))
                            {
                                retObj = (T)property.Value;
                                Logger.LogDebug("(Get) Property is recieved.");
                                return true;
                            }
                            else if (TypeDescriptor.GetConverter(property.Value.GetType()).CanConvertTo(typeof(T)))
                            {
                                retObj = (T)TypeDescriptor.GetConverter(property.Value.GetType()).ConvertTo(property.Value, typeof(T));
                                Logger.LogDebug("(Get) Property is converted to the " + typeof(T));
                                return true;
                            }
                            else
                            {
                                Logger.LogError("(Get) Types are not compatible: " + typeof(T) + " <> " + property.Value.GetType());
                                Logger.LogError("(Get) " + property.Value.GetType() + " cannot be converted to " + typeof(T));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(Logger.JoinInnerExceptions(ex));
                        }
                    }
                }

                if (nodeProperty.GetValueByName<T>(propertyName, out retObj))
                {
                    return true;
                }
            }

            retObj = default(T);
            return false;
        }

        /// <summary>
        /// The value is tried three ways in order: exact type match, then conversion through the
        /// current value's TypeConverter, then setting a nested "Value" property of matching type.
        /// A rule failure in the Value setter throws, is caught and logged, and the search
        /// continues.
        /// </summary>
        public bool SetValueByName<T>(string propertyName, T valObj)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.Name == propertyName)
                    {
                        try
                        {
                            Logger.LogDebug("(Set) Found property: " + propertyName + " (" + property.Value.GetType() + ")");

                            if (property.Value.GetType() == typeof(T))
                            {
                                // Normal assignment (its type is known)
                                property.Value = valObj;
                                Logger.LogDebug("(Set) Property is updated.");
                                return true;
                            }
                            else if (TypeDescriptor.GetConverter(property.Value.GetType()).CanConvertFrom(typeof(T)))
                            {
                                // Converting valObj to the type used in the property.
                                property.Value = TypeDescriptor.GetConverter(property.Value.GetType()).ConvertFrom(valObj);
                                Logger.LogDebug("(Set) Value is converted from " + typeof(T));
                                return true;
                            }
                            else if (TypeDescriptor.GetProperties(property.Value).Find("Value", false) != null)
                            {
                                // we have property that has property called Value (I would expect good developer to not use the value as name otherwize). 
                                PropertyDescriptor myProp = TypeDescriptor.GetProperties(property.Value).Find("Value", false);

                                if ((myProp != null) && (myProp.PropertyType == typeof(T)))
                                {
                                    myProp.SetValue(property.Value, valObj);
                                    Logger.LogDebug("(Set) Update propery Value");
                                    return true;
                                }
                            }

                            Logger.LogError("(Set) Types are not compatible: " + typeof(T) + " <> " + property.Value.GetType());
                            Logger.LogError("(Set) " + typeof(T) + " cannot be converted to " + property.Value.GetType());
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(Logger.JoinInnerExceptions(ex));
                        }
                    }
                }

                if (nodeProperty.SetValueByName<T>(propertyName, valObj))
                {
                    return true;
                }
            }

            // The assignment only affects the local parameter; the caller sees just false.
            valObj = default(T);
            return false;
        }

        /// <summary>
        /// Reports the runtime type of the current Value and throws on a null Value.
        /// </summary>
        public bool GetValueTypeByName(string propertyName, out Type retObj)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.Name == propertyName)
                    {
                        retObj = property.Value.GetType();
                        return true;
                    }
                }
                if (nodeProperty.GetValueTypeByName(propertyName, out retObj))
                {
                    return true;
                }
            }

            retObj = null;
            return false;
        }

        /// <summary>
        /// A matching property with a null Note returns an empty string; a name that is not found
        /// returns null and false.
        /// </summary>
        public bool GetPropNoteByName(string propertyName, out string retObj)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.Name == propertyName)
                    {
                        if (property.Note == null)
                        {
                            retObj = String.Empty;
                        }
                        else
                        {
                            retObj = property.Note;
                        }
                        return true;
                    }
                }

                if (nodeProperty.GetPropNoteByName(propertyName, out retObj))
                {
                    return true;
                }
            }

            retObj = null;
            return false;
        }

        public bool ContainsProperty(string propertyName)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    if (property.Name == propertyName)
                    {
                        return true;
                    }
                }
                if (nodeProperty.ContainsProperty(propertyName))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Names from the whole tree in sorted order; duplicates are kept.
        /// </summary>
        public List<string> GetProperties()
        {
            List<string> allProperties = new List<string>();
            GetProperties(ref allProperties);
            allProperties.Sort();
            return allProperties;
        }

        private void GetProperties(ref List<string> itemsList)
        {
            foreach (NodeProperty nodeProperty in nodes)
            {
                foreach (Property property in nodeProperty.Properties)
                {
                    itemsList.Add(property.Name);
                }
                nodeProperty.GetProperties(ref itemsList);
            }
        }
    }
    
    /// <summary>
    /// A named tree node that holds both its own properties and child nodes, through the base
    /// class.
    /// </summary>
    public class NodeProperty : PNServiceConfig
    {
        private List<Property> properties;
        [XmlAttribute()]
        public string Name = String.Empty;
        [XmlAttribute()]
        public string Description = String.Empty;
        [XmlAttribute()]
        public int IconIndex;
        [XmlAttribute("availability")]
        public EAvailability Availability;

        public NodeProperty()
        {
            properties = new List<Property>();
        }

        public NodeProperty(string name, string description, int iconIndex, EAvailability availability)
        {
            Name = name;
            Description = description;
            IconIndex = iconIndex;
            Availability = availability;

            properties = new List<Property>();
        }

        /// <summary>
        /// The getter returns a copy; add items through AddProperty.
        /// </summary>
        [XmlElement("prop")]
        public Property[] Properties
        {
            get
            {
                return ConvertFromList(properties);
            }
            set
            {
                ConvertToList(value, properties);
            }
        }

        public void AddProperty(Property item)
        {
            properties.Add(item);
        }
    }

    /// <summary>
    /// A named setting whose Value and DefaultValue are checked against Rules on every assignment.
    /// </summary>
    public class Property
    {
        [XmlAttribute("name")]
        public string Name = "Undefined";

        [XmlAttribute("description")]
        public string Description = String.Empty;

        [XmlAttribute("note")]
        public string Note = String.Empty;

        [XmlAttribute("category")]
        public string Category = "Undefined";
        
        [XmlAttribute("readOnly")]
        public EReadOnly ReadOnly;

        [XmlAttribute("availability")]
        public EAvailability Availability;

        [XmlElement("rule")]
        public RuleBase[] Rules;
        public Property()
        {
        }

        /// <summary>
        /// Rules are assigned first so that the Value and DefaultValue setters check against them.
        /// </summary>
        public Property(string name, object value, object defaultValue, RuleBase[] rules, string description, string note, string category,
            EReadOnly readOnly, EAvailability availability)
        {
            Rules = rules;
            Name = name;
            Value = value;
            DefaultValue = defaultValue;
            Description = description;
            Note = note;
            Category = category;
            ReadOnly = readOnly;
            Availability = availability;
        }

        private System.Type type;
        private System.Object value;
        private System.Object defaultValue;

        [XmlElement("value")]
        public System.Object Value
        {
            get { return value; }
            set
            {
                // Value rejects null, while DefaultValue accepts it. The first value that is
                // accepted fixes ValueType, and later assignments do not change it.
                if (IsValidObj(value, false))
                {
                    this.value = value;
                    if (type == null)
                        type = value.GetType();
                }
                else
                {
                    // fatal error that property cannot be assigned
                    throw new Exception(GetRulesErrorMessage());
                }
            }
        }

        [XmlElement("dafaultValue")]
        public System.Object DefaultValue
        {
            get { return defaultValue; }
            set
            {
                if (IsValidObj(value, true))
                {
                    defaultValue = value;
                }
                else
                {
                    throw new Exception(GetRulesErrorMessage());
                }
            }
        }

        [XmlIgnore]
        public System.Type ValueType
        {
            get { return type; }
        }

        /// <summary>
        /// A null is accepted only when allowNull is true; all other values must pass every rule.
        /// </summary>
        public bool IsValidObj(System.Object objValue, bool allowNull)
        {
            // not allowed to assign NULLs
            if (objValue == null && !allowNull)
            {
                return false;
            }

            // if value is null and null is allowed, just return true
            // we want to allow generic types with NULL DefaultValue
            if (objValue == null)
            {
                if (allowNull)
                {
                    return true;
                }
            }

            // apply rules
            return CheckRules(objValue);
        }

        [XmlIgnore]
        public bool IsValidValue
        {
            get { return CheckRules(Value); }
        }

        [XmlIgnore]
        public bool IsValidDefaultValue
        {
            get
            {
                return (DefaultValue == null || CheckRules(DefaultValue));
            }
        }

        /// <summary>
        /// Value must be set, and when a default exists it must have exactly the same runtime type.
        /// </summary>
        [XmlIgnore]
        public bool IsValidData
        {
            get
            {
                if (DefaultValue == null)
                    return (Value != null);
                else
                {
                    return (Value != null && (Value.GetType() == DefaultValue.GetType()));
                }
            }
        }

        /// <summary>
        /// Combines the data, value and default checks. The message is a localized text with the
        /// property name, followed by the first rule message if there is one.
        /// </summary>
        public bool IsValid(out string ErrorMessage)
        {
            ErrorMessage = String.Empty;

            bool Result = (IsValidData && IsValidValue && IsValidDefaultValue);
            if (!Result)
            {
                ErrorMessage = string.Format(SoltaVo.LanguageData.UILangMsg.Instance().GetMsg(SoltaVo.LanguageData.SupportedMsg.MSG_VALIDATION_FAIL), Name);
                if (!String.IsNullOrEmpty(GetRulesErrorMessage()))
                {
                    // add some more precize msg.
                    ErrorMessage = ErrorMessage + " " + GetRulesErrorMessage();
                }
            }
            return Result;
        }

        /// <summary>
        /// False when there is no default; otherwise compares the string forms, and throws if Value
        /// is null.
        /// </summary>
        [XmlIgnore]
        public bool ShouldSerialize
        {
            get
            {
                if (DefaultValue == null)
                    return false;
                else
                    return (Value.ToString() != DefaultValue.ToString());
            }
        }

        /// <summary>
        /// No rules means valid. Checking stops at the first failure.
        /// </summary>
        public bool CheckRules(object objToCheck)
        {
            if (Rules != null)
            {
                foreach (RuleBase rule in Rules)
                {
                    if (!rule.IsValid(objToCheck))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the message from the first rule that has one, which is set by the most recent
        /// IsValid call on that rule.
        /// </summary>
        public string GetRulesErrorMessage()
        {
            if (Rules != null)
            {
                foreach (RuleBase rule in Rules)
                {
                    if (!String.IsNullOrEmpty(rule.ErrorMessage))
                    {
                        return rule.ErrorMessage;
                    }
                }
            }
            return String.Empty;
        }
    }

    namespace UserTypes
    {
        [TypeConverter(typeof(IpConverter))]
        public class IpAddr
        {
            private System.Net.IPAddress ipAddress = new System.Net.IPAddress(0);

            public IpAddr()
            {
            }

            public IpAddr(string ip)
            {
                IpAddress = ip;
            }

            public IpAddr(System.Net.IPAddress ip)
            {
                this.ipAddress = ip;
            }

            /// <summary>
            /// Stored as XML text. A string that does not parse throws ArgumentException and keeps
            /// the old address.
            /// </summary>
            [XmlText]
            public string IpAddress
            {
                get
                {
                    return this.ipAddress.ToString();
                }
                set
                {
                    System.Net.IPAddress IPTemp;
                    if (!System.Net.IPAddress.TryParse(value, out IPTemp))
                    {
                        throw new ArgumentException(String.Format(SoltaVo.LanguageData.UILangMsg.Instance().GetMsg(SoltaVo.LanguageData.SupportedMsg.MSG_IP_NOT_VALID),
                            value, ipAddress.GetType().Name));
                    }
                    if (IPTemp != null)
                    {
                        ipAddress = IPTemp;
                    }
                }
            }

            public override string ToString()
            {
                return this.IpAddress;
            }
        }
    }
}
