/*
 * Declares an attribute with no members, usable only as a tag.
 */
using System;

public class MarkerAttribute : Attribute
{
}
