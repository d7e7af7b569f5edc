/*
 * Attaches a display string to an enum field, exposed as Value.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class EnumDisplayAttribute : Attribute {
    public readonly string Value;

    public EnumDisplayAttribute(string value) {
        Value = value;
    }
}
