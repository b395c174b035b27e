/*
 * Holds a chosen index into a list of string keys, together with each key's text looked up through
 * UILangMsg, so a choice is stored as a number but shown as localized text. The valuesList and
 * Value setters each check the index against the list, and assigning the list also rebuilds the
 * translated array at matching positions. StrValue and ToString read the translated entry at the
 * index, and the StrValue setter maps translated text back to an index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using LanguageData = SoltaVo.LanguageData;

namespace PNConfiguration.UserTypes
{
    /// <summary>
    /// Conversion to and from text goes through SelectStringListConverter, so a property grid
    /// can show this as a pick list.
    /// </summary>
    [TypeConverter(typeof(SelectStringListConverter))]
    public class SelectStringList : ICloneable
    {
        /// <summary>
        /// Translated text for each entry of _valuesList, at the same index; rebuilt only when
        /// valuesList is assigned.
        /// </summary>
        private string[] _lzValuesList;
        private string[] _valuesList;
        private int _value;

        /// <summary>
        /// The list is assigned first and checked against index 0, then the index is checked
        /// against the list: (2, {"a","b"}) throws because 2 is not below 2.
        /// </summary>
        public SelectStringList(int value, string[] valuesList)
        {
            this.valuesList = valuesList;
            Value = value;
        }

        public SelectStringList()
        { }

        [XmlIgnore]
        public string[] lzValuesList
        {
            get { return _lzValuesList; }
        }

        [XmlElement]
        public string[] valuesList
        {
            get
            {
                return _valuesList;
            }
            set
            {
                // The stored index must fit the new list; with the default index 0, an empty array
                // fails because 0 < 0 is false.
                if (Value >= 0 && Value < value.Length)
                {
                    _lzValuesList = new string[value.Length];
                    _valuesList = value;
                    for (int i = 0; i < _valuesList.Length; i++)
                    {
                        _lzValuesList[i] = LanguageData.UILangMsg.Instance().GetMsg(_valuesList[i]);
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format(LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsg.MSG_SELECT_LIST_NOT_VALID), Value, (value.Length - 1).ToString()));
                }
            }
        }

        [XmlElement("value")]
        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Before any list is set, any int is kept and is checked only when valuesList is
                // next assigned.
                if (_valuesList == null)
                {
                    _value = value;
                }
                else
                {
                    if (value >= 0 && value < valuesList.Length)
                    {
                        _value = value;
                    }
                    else
                    {
                        throw new ArgumentException(String.Format(LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsg.MSG_SELECT_LIST_NOT_VALID), value.ToString(), (valuesList.Length - 1).ToString()));
                    }
                }

            }
        }
        [XmlIgnore]
        public string StrValue
        {
            get
            {
                if (_valuesList != null && _lzValuesList != null && this.Value >= 0 && this.Value < _valuesList.Length)
                {
                    return _lzValuesList[this.Value];
                }
                return string.Empty;
            }
            set
            {
                // Text not found in the translated list gives -1, which the Value setter rejects
                // once a list is set.
                this.Value = Array.IndexOf(_lzValuesList, value);
            }
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        public SelectStringList Clone()
        {
            // A shallow copy: the copy and the original share the same two arrays, while the index
            // is copied.
            return (SelectStringList)this.MemberwiseClone();
        }

        #endregion

        public override string ToString()
        {
            return StrValue;
        }
    }
}
