/*
 * Exposes one configuration Property to a property grid as a PropertyDescriptor: reads and writes
 * go straight to the Property's Value, and the shown name, category and description are looked up
 * as message keys in the language data. Editability comes from the Property's EReadOnly setting.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel.Design.Data;
using LanguageData = SoltaVo.LanguageData;
using PNConfiguration;

namespace PNAdminClient
{
  public class CustomPropertyDescriptor : System.ComponentModel.PropertyDescriptor, ICustomPropertyAdd
  {
    private Property m_Property;

    public CustomPropertyDescriptor(ref Property myProperty, Attribute[] attrs)
      : base(myProperty.Name, attrs)
    {
      m_Property = myProperty;
    }

    #region "ICustomPropertyAdd Members"

    public EReadOnly ReadOnly()
    {
        return m_Property.ReadOnly;
    }

    #endregion

    #region "PropertyDescriptor Impl"

    public override bool CanResetValue(Object component)
    {
      return false;
    }

    public override Type ComponentType
    {
      get
      {
        // The component argument of GetValue and SetValue is ignored, so no owning type is needed.
        return null; //property not tied to a particular type
      }
    }

    public override object GetValue(Object component)
    {
      return m_Property.Value;
    }

    public override String Description
    {
      get
      {
          return LanguageData.UILangMsg.Instance().GetMsg(m_Property.Description);
      }
    }

    public override String Category
    {
      get
      {
          return LanguageData.UILangMsg.Instance().GetMsg(m_Property.Category);
      }
    }

    public override String DisplayName
    {
      get
      {
          return LanguageData.UILangMsg.Instance().GetMsg(m_Property.Name);
      }
    }

    public override bool IsReadOnly
    {
        get 
        {
            switch (m_Property.ReadOnly)
            {
                // True and ServerInstalled lock the field; False and ServiceRunning allow editing.
                case EReadOnly.True:
                case EReadOnly.ServerInstalled:
                    return true;
                case EReadOnly.False:
                case EReadOnly.ServiceRunning:
                    return false;
            }

            // Any EReadOnly value outside the four cases is logged as an error and left editable.
            MainWindow.mLoggerObj.LogMsg("CustomProperties: " + m_Property.ReadOnly + " read only mode not supported.", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Error);
            return false;
        }
    }

    public override void ResetValue(Object component)
    {
        // Matches CanResetValue returning false, so the grid should not offer reset.
        throw new NotSupportedException("Function not supported.");
    }

    public override bool ShouldSerializeValue(object component)
    {
        return m_Property.ShouldSerialize;
    }

    public override void SetValue(Object component, Object value)
    {
      // Writes into the Property object held here, so the change is visible through the collection
      // that owns it.
      m_Property.Value = value;
    }

    public override Type PropertyType
    {
      get
      {
        return m_Property.ValueType;
      }
    }

    #endregion
  }
}
