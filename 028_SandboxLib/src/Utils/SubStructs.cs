/*
 * Defines small integer tuples of three and four components, named _1.._4 and also reachable by
 * index 0-3. IntVector3 adds component-wise Min and Max, field equality, and + and −, while
 * IntVector4 adds a squared distance.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace SandboxLib.Utils
{
	[Serializable]
	public struct IntVector3 : IEquatable<IntVector3>
    {
        /// <summary>
        /// A mutable static field, so assigning to it changes what every later reader of Zero gets.
        /// </summary>
        public static IntVector3 Zero = new IntVector3(0, 0, 0);

        public int _1;
        public int _2;
        public int _3;

        public IntVector3(int _1, int _2, int _3)
        {
            this._1 = _1;
            this._2 = _2;
            this._3 = _3;
        }

        /// <summary>
        /// values needs at least three entries: extra ones are ignored, fewer throw
        /// IndexOutOfRangeException, and null throws NullReferenceException.
        /// </summary>
        public IntVector3(int[] values)
        {
            this._1 = values[0];
            this._2 = values[1];
            this._3 = values[2];
        }

		/// <summary>
		/// Index 0, 1 and 2 map to _1, _2 and _3, and any other index throws a plain Exception.
		/// </summary>
		public int this[int index] {
            get
            {
                switch (index)
                {
                    case 0:
                        return _1;
                    case 1:
                        return _2;
                    case 2:
                        return _3;
                    default:
                        throw new Exception();
                }
            }

            set
            {
                switch (index)
                {
                    case 0:
                        _1 = value;
                        break;
                    case 1:
                        _2 = value;
                        break;
                    case 2:
                        _3 = value;
                        break;
                    default:
                        throw new Exception();
                }
            }
        }
        /// <summary>
        /// Works per component, so the result need not equal either input: Min((1,5,3),(4,2,3))
        /// gives (1,2,3).
        /// </summary>
        public static IntVector3 Min(IntVector3 v1, IntVector3 v2)
        {
            return new IntVector3(
                Math.Min(v1._1, v2._1),
                Math.Min(v1._2, v2._2),
                Math.Min(v1._3, v2._3)
            );
        }

        public static IntVector3 Max(IntVector3 v1, IntVector3 v2)
        {
            return new IntVector3(
                Math.Max(v1._1, v2._1),
                Math.Max(v1._2, v2._2),
                Math.Max(v1._3, v2._3)
            );
        }

        /// <summary>
        /// Compares all three fields. No == operator is declared, so a == b on two IntVector3
        /// values does not compile.
        /// </summary>
        public bool Equals(IntVector3 other)
        {
            return _1 == other._1 && _2 == other._2 && _3 == other._3;
        }

        /// <summary>
        /// value1 arrives as a copy, so adding into it leaves the caller's operand unchanged; in an
        /// unchecked context each sum wraps on int overflow.
        /// </summary>
        public static IntVector3 operator +(IntVector3 value1, IntVector3 value2)
        {
            value1._1 += value2._1;
            value1._2 += value2._2;
            value1._3 += value2._3;
            return value1;
        }

        /// <summary>
        /// Follows the same copy-and-modify pattern: (5,5,5) − (1,2,3) gives (4,3,2).
        /// </summary>
        public static IntVector3 operator -(IntVector3 value1, IntVector3 value2)
        {
            value1._1 -= value2._1;
            value1._2 -= value2._2;
            value1._3 -= value2._3;
            return value1;
        }
    }

    [Serializable]
    public struct IntVector4
    {
        public static IntVector4 Zero = new IntVector4(0, 0, 0, 0);

        /// <summary>
        /// With XmlSerializer each component is written as an attribute named _1 to _4 rather than
        /// as a child element.
        /// </summary>
        [XmlAttribute]
        public int _1;
        [XmlAttribute]
        public int _2;
        [XmlAttribute]
        public int _3;
        [XmlAttribute]
        public int _4;

        public IntVector4(int _1, int _2, int _3, int _4)
        {
            this._1 = _1;
            this._2 = _2;
            this._3 = _3;
            this._4 = _4;
        }

        /// <summary>
        /// values needs at least four entries; a shorter array throws IndexOutOfRangeException.
        /// </summary>
        public IntVector4(int[] values)
        {
            this._1 = values[0];
            this._2 = values[1];
            this._3 = values[2];
            this._4 = values[3];
        }

        /// <summary>
        /// Index 0 to 3 map to _1 to _4, and anything else throws a plain Exception.
        /// </summary>
        public int this[int index] {
            get
            {
                switch (index)
                {
                    case 0:
                        return _1;
                    case 1:
                        return _2;
                    case 2:
                        return _3;
                    case 3:
                        return _4;
                    default:
                        throw new Exception();
                }
            }

            set
            {
                switch (index)
                {
                    case 0:
                        _1 = value;
                        break;
                    case 1:
                        _2 = value;
                        break;
                    case 2:
                        _3 = value;
                        break;
                    case 3:
                        _4 = value;
                        break;
                    default:
                        throw new Exception();
                }
            }
        }

        /// <summary>
        /// Adds the squared differences of all four components in int arithmetic and converts to
        /// float only at the end, so large gaps wrap before conversion; (1,2,3,4) against Zero
        /// gives 16+1+4+9 = 30.
        /// </summary>
        public static float DistanceSquared(IntVector4 value1, IntVector4 value2)
        {
            return (value1._4 - value2._4) * (value1._4 - value2._4)
                + (value1._1 - value2._1) * (value1._1 - value2._1)
                + (value1._2 - value2._2) * (value1._2 - value2._2)
                + (value1._3 - value2._3) * (value1._3 - value2._3);
        }
    }
}
