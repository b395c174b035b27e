using SoltaVo.LanguageData;
using System;
using System.IO;
using System.Xml.Serialization;

namespace PNConfiguration.Rules
{
    // this is generic rule
    public abstract class RuleBase
    {
        /// <summary>
        /// Reset on each IsValid call, so it reflects only the most recent check.
        /// </summary>
        private string _errorMessage;

        [XmlIgnore]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            protected set { _errorMessage = value; }
        }

        // objData is of that type for which the property is defined
        // in case of complex objects the objData is the whole object and the access to the needed member
        // is done insude
        public abstract bool IsValid(object objData);
    }

    public class FileNameRule : RuleBase
    {
        public FileNameRule()
        {
        }

        /// <summary>
        /// Accepts only a non-null string that has no invalid file-name characters, a non-empty
        /// name part and no trailing dot. For example, "a.txt" passes, while ".txt" and "a." fail.
        /// </summary>
        public override bool IsValid(object objData)
        {
            ErrorMessage = String.Empty;

            // check the type of the given data
            if (objData != null)
            {
                if (objData is string)
                {
                    // get string reference from objData
                    string str = (string)objData;

                    // do the actual checking operations
                    if (str.IndexOfAny(Path.GetInvalidFileNameChars()) == -1
                        && Path.GetFileNameWithoutExtension(str) != String.Empty
                        && !str.EndsWith(".") // may not contain trailing dot (allowed by default Windows API)
                        )
                    {
                        return true;
                    }
                }
            }

            ErrorMessage = String.Format(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_RULE_FILE_NAME_FAIL), objData);
            return false;
        }
    }

    public class LengthRule : RuleBase
    {
        [XmlAttribute()]
        public int minLength;   // MinLength is integer with the min value for the Leght of StringType

        [XmlAttribute()]
        public int maxLength;   // MAxLength is integer with the max value for the Leght of StringType
        public LengthRule(int minLength, int maxLength)
        {
            this.minLength = minLength;
            this.maxLength = maxLength;
        }

        public LengthRule()
        {
        }

        /// <summary>
        /// Strings are checked by length and ints by value, with both bounds inclusive; for
        /// example, 3..10 accepts "abc" and 10. Any other type, or null, fails.
        /// </summary>
        public override bool IsValid(object objData)
        {
            ErrorMessage = String.Empty;
            // check the type of the given data
            if (objData != null)
            {
                if (objData is string)
                {
                    // get string reference from objData
                    string str = (string)objData;

                    // do the actual checking operations
                    if (minLength <= str.Length && str.Length <= maxLength)
                        return true;
                }

                if (objData is int)
                {
                    int i = (int)objData;
                    if (i >= minLength && i <= maxLength)
                    {
                        return true;
                    }
                }
            }

            // if we are here, the value is not valid
            ErrorMessage = String.Format(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_RULE_LENGTH_FAIL),
                          objData, minLength, maxLength);
            return false;
        }
    }
}
