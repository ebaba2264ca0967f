/*
 * Attribute that stores two Type values, fixed once the constructor runs.
 */
using System;

class DualTypeAttribute : Attribute {
	public readonly Type FirstType;
	public readonly Type SecondType;
	public DualTypeAttribute(Type firstType, Type secondType) {
		FirstType = firstType;
		SecondType = secondType;
	}
}
