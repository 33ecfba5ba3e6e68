/*
 * Builds LISP result buffers as lists of (name value) pairs. FromProfile reflects over every
 * public property of a profile object and passes each value through
 * NanoProfileParameters.GetCommandValue. Pair encodes one entry, and other classes call it
 * directly for their own replies. AddValue maps each supported CLR type to a LISP type code and
 * rejects any other type with ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NORSAVAN.Common.Media;
using Teigha.DatabaseServices;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// Converts platform-neutral profile settings into a flat LISP property list.
/// </summary>
internal static class NanoProfileBuffer
{
    /// <summary>
    /// RGBColor values are written as a nested list of integer components.
    /// </summary>
    internal static ResultBuffer FromProfile(object profile)
    {
        if (profile is null) throw new ArgumentNullException(nameof(profile));

        // The outer ListBegin and ListEnd wrap all of the pairs, giving for example (("Width" 2.5)
        // ("Name" "A")).
        var values = new List<TypedValue> { new((int)LispDataType.ListBegin) };
        foreach (var property in profile.GetType().GetProperties())
        {
            Pair(values, property.Name,
                NanoProfileParameters.GetCommandValue(property, profile));
        }
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer(values.ToArray());
    }

    internal static void Pair(List<TypedValue> values, string name, object value)
    {
        values.Add(new TypedValue((int)LispDataType.ListBegin));
        values.Add(new TypedValue((int)LispDataType.Text, name));
        // A color becomes a four-element sublist of R, G, B and Opacity, each cast to int, so the
        // pair reads (name (r g b opacity)).
        if (value is RGBColor color)
        {
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            AddValue(values, (int)color.R); AddValue(values, (int)color.G);
            AddValue(values, (int)color.B); AddValue(values, (int)color.Opacity);
            values.Add(new TypedValue((int)LispDataType.ListEnd));
        }
        else AddValue(values, value);
        values.Add(new TypedValue((int)LispDataType.ListEnd));
    }

    static void AddValue(List<TypedValue> values, object? value)
    {
        switch (value)
        {
            // The enum case comes before the numeric cases, so enum values are sent as their names
            // and not as numbers.
            case null: values.Add(new TypedValue((int)LispDataType.Nil)); break;
            case Enum enumeration: values.Add(new TypedValue((int)LispDataType.Text, enumeration.ToString()!)); break;
            case string text: values.Add(new TypedValue((int)LispDataType.Text, text)); break;
            // An int that fits in 16 bits is sent as Int16. For example, 300 goes out as Int16,
            // while 70000 stays Int32.
            case int integer when integer >= short.MinValue && integer <= short.MaxValue:
                values.Add(new TypedValue((int)LispDataType.Int16, (short)integer)); break;
            case int integer: values.Add(new TypedValue((int)LispDataType.Int32, integer)); break;
            case short small: values.Add(new TypedValue((int)LispDataType.Int16, small)); break;
            // Any other type, such as bool, float, long or decimal, falls through to the default
            // case and throws.
            case double floating: values.Add(new TypedValue((int)LispDataType.Double, floating)); break;
            default: throw new ArgumentException("UnsupportedProfileValue:" + value.GetType().FullName);
        }
    }
}
