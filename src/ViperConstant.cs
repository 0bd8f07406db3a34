#region

using Autodesk.Sequences;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ViperEngine.Resources;
using ViperEngine.Util;

#endregion

namespace ViperEngine
{
    public static class ViperConstant
    {
        /// <summary>
        /// Creates a constant operator that holds a constant value.
        /// </summary>
        /// <typeparam name="T">The type of constant value.</typeparam>
        /// <param name="x">The value to hold</param>
        /// <returns></returns>
        public static ViperConstantOp CreateConstant<T>(T x) => new ViperConstantOp(x, typeof(T));

        /// <summary>
        /// Creates a constant operator that holds an IArray constant value.
        /// </summary>
        /// <typeparam name="T">The element type of the array value.</typeparam>
        /// <param name="x">The array value to hold</param>
        /// <returns></returns>
        public static ViperConstantOp CreateArrayConstant<T>(IArray<T> x) => new ViperConstantOp(x, typeof(IArray<T>));

        /// <summary>
        /// The parse constant inputs
        /// </summary>
        /// <param name="valstr">The valstr<see cref="string"/></param>
        /// <returns>The constant operator node instance</returns>
        public static ViperNode Parse(string valstr)
        {
            // Every failure inside this block, including the format exceptions thrown below, is
            // swallowed and the input falls back to a plain string constant, so malformed literals
            // never raise to the caller.
            try
            {
                // Integers are tried before floats, so "3" becomes an Int32 constant and only
                // "3.0" or "1e5" becomes a float.
                if (int.TryParse(valstr, out var intVal))
                {
                    return CreateConstant(intVal).Instance();
                }
                // Invariant culture means "1,5" never parses as a float here; it falls through and
                // ends up as a string constant.
                if (float.TryParse(valstr, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out var floatVal))
                {
                    return CreateConstant(floatVal).Instance();
                }
                if (valstr.StartsWith("\""))
                {
                    if (!valstr.EndsWith("\""))
                    {
                        throw new Exception(Resource.InvalidStringFormat);
                    }
                    // The surrounding quotes are stripped and inner quotes are kept as they stand,
                    // so "\"a\"b\"" yields a"b.
                    return CreateConstant(valstr.Substring(1, valstr.Length - 2)).Instance();
                }
                // Boolean parsing
                else if (valstr == "true" || valstr == "True")
                {
                    return CreateConstant(true).Instance();
                }
                else if (valstr == "false" || valstr == "False")
                {
                    return CreateConstant(false).Instance();
                }
                else if (valstr.StartsWith("["))
                {
                    if (!valstr.EndsWith("]"))
                    {
                        throw new Exception(Resource.InvalidVectorFormat);
                    }
                    var floats = ParseFloats(valstr, () => new Exception(Resource.InvalidVectorFormat));
                    // Only three or four components are accepted; "[1,2]" throws and therefore
                    // becomes the string "[1,2]".
                    if (floats.Count() == 3)
                    {
                        return CreateConstant(new Vector3(floats[0], floats[1], floats[2])).Instance();
                    }
                    else if (floats.Count() == 4)
                    {
                        return CreateConstant(new Vector4(floats[0], floats[1], floats[2], floats[3])).Instance();
                    }
                    else
                    {
                        throw new Exception(Resource.InvalidVectorFormat);
                    }
                }
                else if (valstr.StartsWith("{"))
                {
                    if (!valstr.EndsWith("}"))
                    {
                        throw new Exception(Resource.InvalidSinglesArrayFormat);
                    }
                    // Braces with nothing inside, "{}", give an empty float array constant rather
                    // than a string.
                    var floatArray = ParseFloats(valstr, () => new Exception(Resource.InvalidSinglesArrayFormat)).ToIArray();
                    return CreateArrayConstant(floatArray).Instance();
                }
            }
            catch (Exception)
            {
                //Couldn't parse to another type, default to string.
            }
            // Reached for null-free input that matched no literal form, and for any literal whose
            // parsing threw.
            return CreateConstant(valstr).Instance();
        }

        /// <summary>
        /// The constant operator value to string.
        /// </summary>
        /// <param name="op">The op<see cref="ViperConstantBaseOp"/></param>
        public static string ConstantOperatorValueToString(ViperConstantBaseOp op)
        {
            // The branches mirror Parse, so each output here reads back as the same kind of
            // constant.
            var val = op.GetConstant();
            if (val is float singleValue)
            {
                // Floats are written so that they parse back as floats and not as ints.
                return FloatToString(singleValue);
            }
            else if (val is string s)
            {
                // Inner quotes are not escaped; Parse strips only the outer pair, so the text
                // still reads back unchanged.
                return '"' + s + '"';
            }
            else if (val is Vector3 vector3)
            {
                // Invariant formatting keeps "." as the decimal separator, which ParseFloats
                // requires.
                return FormattableString.Invariant($"[{vector3.X},{vector3.Y},{vector3.Z}]");
            }
            else if (val is Vector4 vector4)
            {
                return FormattableString.Invariant($"[{vector4.X},{vector4.Y},{vector4.Z},{vector4.W}]");
            }
            else if (val is IArray<float> singleIArray)
            {
                var sb = new StringBuilder();
                var first = true;
                sb.Append("{");
                foreach (var item in singleIArray.ToList())
                {
                    if (!first)
                    {
                        sb.Append(",");
                    }
                    first = false;
                    sb.Append(FloatToString(item));
                }
                sb.Append("}");
                return sb.ToString();
            }

            // Ints and bools fall through to ToString; bools give "True"/"False", which Parse
            // accepts.
            return val.ToString();
        }

        /// <summary>
        /// The parse floats.
        /// </summary>
        /// <param name="str">The str<see cref="string"/></param>
        /// <param name="createException">The createException<see cref="Func{Exception}"/></param>
        /// <returns>The <see cref="List{float}"/></returns>
        public static List<float> ParseFloats(string str, Func<Exception> createException)
        {
            // Trims brackets and braces from both ends, so the caller must already have checked
            // the matching pair.
            str = str.Trim(new[] { ' ', '\t', '\n', '[', ']', '{', '}' });
            if (string.IsNullOrEmpty(str))
            {
                return new List<float>();
            }
            // Each comma-separated piece is parsed on its own; an empty piece as in "1,,2" throws.
            return str.Split(',').Select(x => parseFloat(x)).ToList();
            float parseFloat(string x)
            {
                if (float.TryParse(x, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out var val))
                {
                    return val;
                }
                 // This tests the whole trimmed string rather than the piece x.
                 if (int.TryParse(str, out var i))
                {
                    return i;
                }
                throw createException();
            }
        }

        public static string FloatToString(float f)
        {
            // "R" round-trips the float exactly; 1f gives "1", which becomes "1.0".
            var strNumber = f.ToString("R", NumberFormatInfo.InvariantInfo);
            // Only a text that would read back as an integer gets ".0"; exponent forms such as
            // "1E+20", NaN and the infinities already read back as floats.
            if (int.TryParse(strNumber, out _)) {
                strNumber += ".0";
            }
            return strNumber;
        }
    }
}
