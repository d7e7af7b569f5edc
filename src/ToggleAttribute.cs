/*
 * Declares an attribute carrying one flag, Enabled, which defaults to true.
 */
using System;

public class ToggleAttribute : Attribute
{
	public bool Enabled { get; set; } = true;
}
