/*
 * Lists the public static fields of a chosen type, which for an enum are exactly its members, in a
 * combo box that only allows picking from the list, and maps the selection back to the field's
 * value. Setting EnumType rebuilds the items by reflection, taking labels from
 * DisplayTextAttribute and the initial selection and fallback value from DefaultItemAttribute.
 * SelectedEnumValue then reads or sets the selection by value.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;

/// <summary>
/// ComboBox for choosing a value of an enum type
/// </summary>

public partial class EnumComboBox : ComboBox
{ 
    /// <summary>
    /// Pairs a field value with its label; ToString returns the label, so the combo box shows Text
    /// rather than the value.
    /// </summary>
    class EnumItem
    {
        public object Value;
        public string Text;
        public override string ToString()
        {
            return Text;
        }
    }
    /// <summary>
    /// Provides a user-friendly name for an enum-option in the dropdown
    /// </summary>
    public class DisplayTextAttribute : Attribute
    {
        public readonly string DisplayText;
        public DisplayTextAttribute(string text) : base()
        {
            this.DisplayText = text;
        }
    }
    /// <summary>
    /// Marks the enum value that is selected initially and returned when no valid value is selected
    /// </summary>
    public class DefaultItemAttribute : Attribute
    {
        public DefaultItemAttribute()
            : base()
        { }
    }

    /// <summary>
    /// Value of the field marked with DefaultItemAttribute; SelectedEnumValue returns it when no
    /// item of the current type is selected.
    /// </summary>
    object _default;
    Type _type;
    public EnumComboBox()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Hidden from designer serialization so the items that EnumType builds at runtime are not
    /// written into the form's generated code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ObjectCollection EnumItems
    {
        get { return Items; }
    }
    public Type EnumType
    {
        get { return _type; }
        set
        {
            _type = value;
            Items.Clear();
            if (_type == null) return;

            FieldInfo[] fi = _type.GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var i in fi)
            {
                string iname = null;
                object[] a = i.GetCustomAttributes(typeof(DisplayTextAttribute), true);
                if (a != null && a.Length > 0)
                    iname = (a[0] as DisplayTextAttribute)?.DisplayText;
                Items.Add(new EnumItem() { Text = iname ?? i.Name, Value = i.GetValue(null) });
                a = i.GetCustomAttributes(typeof(DefaultItemAttribute), true);
                // When several fields carry the attribute, the last one in field order sets both
                // _default and the selection.
                if (a != null && a.Length > 0) { _default = i.GetValue(null); SelectedIndex = Items.Count - 1; }
            }
        }
    } 
    public object SelectedEnumValue
    {
        get
        {
            var a = (SelectedItem as EnumItem)?.Value;
            // A selected value is returned only when its runtime type is exactly _type; with no
            // selection the getter returns null if no type is set, else _default, which is null
            // when no field is marked.
            if (a != null && a.GetType() == _type) return a;
            if (_type == null) return null; 
            return _default;
        }
        set
        { 
            // Null clears the selection.
            if (value == null)
            {
                this.SelectedItem = null;
                return;
            }
            // Boxed Equals on an enum value also compares types, so passing int 1 never matches a
            // member whose value is 1; with no match the current selection is left unchanged.
            foreach (var i in this.EnumItems)
                if (value.Equals(((EnumItem)i).Value)) // Boxing...
                {
                    SelectedItem = i; return;
                }
        }
    }
}
