using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using PNConfiguration;
using LanguageData = SoltaVo.LanguageData;

namespace PNAdminClient
{
  /// <summary>
  /// Exposes a list of configuration properties to a property grid, each shown as its own row
  /// rather than as collection items.
  /// </summary>
  public class CustomProperties : System.Collections.CollectionBase, ICustomTypeDescriptor
  {
    #region "Add/Remove Methods"

    public void Add(PNConfiguration.Property Value)
    {
      // No check for duplicate names; Remove then deletes only the first match.
      this.List.Add(Value);
    }

    public void Remove(string Name)
    {
      //Find the property based upon the name passed in.
      foreach (Property p in List)
      {
        if (p.Name == Name)
        {
          List.Remove(p);
          break;
        }
      }
    }

    // This is how we expose our object as an array. This is done by declaring
    // an Indexer property
    public PNConfiguration.Property this[int index]
    {
      get
      {
        return (PNConfiguration.Property)List[index];
      }
      set
      {
        List[index] = value;
      }
    }
    #endregion

    #region "TypeDescriptor Implementation"
    ///
    /// Get Class Name
    /// 
    public String GetClassName()
    {
      return TypeDescriptor.GetClassName(this, true);
    }

    ///
    /// GetAttributes
    /// 
    public AttributeCollection GetAttributes()
    {
      return TypeDescriptor.GetAttributes(this, true);
    }

    ///
    /// Get Component Name
    /// 
    public String GetComponentName()
    {
      return TypeDescriptor.GetComponentName(this, true);
    }

    ///
    /// Get Converter
    /// 
    public TypeConverter GetConverter()
    {
      return TypeDescriptor.GetConverter(this, true);
    }

    ///
    /// Get Default Event
    /// 
    public EventDescriptor GetDefaultEvent()
    {
      return TypeDescriptor.GetDefaultEvent(this, true);
    }

    ///
    /// Get Default Property
    /// 
    public PropertyDescriptor GetDefaultProperty()
    {
      return TypeDescriptor.GetDefaultProperty(this, true);
    }

    ///
    /// Get Editor
    /// 
    public object GetEditor(Type editorBaseType)
    {
      return TypeDescriptor.GetEditor(this, editorBaseType, true);
    }

    ///
    /// Get Events
    /// 
    public EventDescriptorCollection GetEvents(Attribute[] attributes)
    {
      return TypeDescriptor.GetEvents(this, attributes, true);
    }

    public EventDescriptorCollection GetEvents()
    {
      return TypeDescriptor.GetEvents(this, true);
    }
    
    ///
    /// GetProperties
    /// this is the most important method, which lets the owner object return
    /// its own custom collection of properties. We are returning our instance of
    /// PropertyDescriptorCollection. This method will get called by the property grid
    /// when its trying to determine what properties to show. Also note, that since we
    /// implement this interface at the collection level, this method still gets called
    /// when our collection object gets interrogated to determine its browsablitity 
    /// attributes
    /// 
    public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
      // Iterate the list of Properties
      PropertyDescriptor[] p = new PropertyDescriptor[this.Count];
      // Builds one descriptor per item in list order; an empty list gives an empty grid. The
      // attribute filter is handed to each descriptor, not used to filter items.
      for (int i = 0; i < Count; i++)
      {
        Property Prop = this[i];
        // Create a new property descriptor for the property item, and add
        // it to the Property Descriptor collection. Done like this to not affect the Class Constructor.
        p[i] = new CustomPropertyDescriptor(ref Prop, attributes);
      }
      return new PropertyDescriptorCollection(p);
    }

    ///
    /// GetProperties
    /// This overloaded method just calls the one above
    /// 
    public PropertyDescriptorCollection GetProperties()
    {
      // Goes through TypeDescriptor with the custom descriptor bypassed, so this overload returns
      // the collection's reflected properties, not the items.
      return TypeDescriptor.GetProperties(this, true);
    }

    ///
    /// GetPropertyOwner
    /// This is called by at various times, like when the grid is populating a drop down
    /// combobox we need to determine an owner for the propertydescriptor for calls to 
    /// methods which support PropertyDescriptor context. We will just return the collection
    /// object, although this might be something different if used in a different context
    /// where its expected to handle a specific PropertyDescriptor instance.
    /// 
    public object GetPropertyOwner(PropertyDescriptor pd)
    {
      // The collection owns every descriptor; descriptors ignore the component passed to them.
      return this;
    }

    #endregion
  }
}
