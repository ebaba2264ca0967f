/*
 * Attaches an integer code to public static fields and looks up that code for a value by
 * reflection.
 */
using System;
using System.Linq;
using System.Reflection;

    public class NumericCodeAttribute : Attribute
    {
        public readonly int Code;
        public NumericCodeAttribute(int code)
        {
            Code = code;
        }

        /// <summary>
        /// Returns the code of the first public static field of T that equals value, or null when
        /// no field matches or that field has no attribute.
        /// </summary>
        public static int? GetCode<T>(T value)
        {
            foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (value.Equals(field.GetValue(null)))
                    return (field.GetCustomAttributes(typeof(NumericCodeAttribute), false).FirstOrDefault() as NumericCodeAttribute)?.Code;
            }
            return null;
        }
    }
