/*
 * Defines the numeric stack values used when bytecode operations are evaluated: a boolean, a byte,
 * a 32-bit integer and a 64-bit integer, each keeping one field and converting it through the
 * ToXxx overrides. The static helpers on Int64Value and Int32Value take two StackValue operands,
 * read them through those conversions and return a fresh value rather than changing either
 * operand. Bit 1 of the right operand's flags switches division, remainder, right shift,
 * comparison and multiplication into unsigned mode. Multiplication records overflow on its result
 * as flag 4 or 2, and Compare returns its outcome as a flag mask packed into an Int32Value.
 */
using System;

public partial class BytecodeWriter
{
    private sealed partial class BoolValue : StackValue
    {
        public override StackValue Clone()
        {
            // The copy starts with default flags; only the value is carried over.
            return new BoolValue(flag);
        }

        public override int ToInt32()
        {
            return flag ? 1 : 0;
        }

        /// <summary>
        /// Convert.ToBoolean maps any nonzero number to true and a null argument to false, and it
        /// throws for inputs it cannot convert.
        /// </summary>
        public override void SetValue(object value)
        {
            flag = Convert.ToBoolean(value);
        }

        public override IntegralValue ToIntegral()
        {
            // Widens to the 32-bit integral type, so true becomes Int32Value(1) and false becomes
            // Int32Value(0).
            return new Int32Value(ToInt32());
        }

        public BoolValue(bool value)
        {
            flag = value;
        }
    }

    private sealed partial class ByteValue : StackValue
    {
        /// <summary>
        /// Holds the value as an unsigned 8-bit number, so every widening conversion below
        /// zero-extends it.
        /// </summary>
        private byte byteValue;

        public override StackValue Clone()
        {
            return new ByteValue(byteValue);
        }

        public override object GetValue()
        {
            return byteValue;
        }

        public override int ToInt32()
        {
            return byteValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToByte throws OverflowException for values outside 0 to 255, such as 300,
            // instead of wrapping them.
            byteValue = Convert.ToByte(value);
        }

        public override byte ToByte()
        {
            return byteValue;
        }

        public override IntegralValue ToIntegral()
        {
            return new Int32Value(ToInt32());
        }

        public override uint ToUInt32()
        {
            return byteValue;
        }

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override short ToInt16()
        {
            return byteValue;
        }

        public override ushort ToUInt16()
        {
            return byteValue;
        }

        public override sbyte ToSByte()
        {
            // Reinterprets the bits, so 200 becomes -56.
            return (sbyte)byteValue;
        }
    }

    private sealed class Int64Value : IntegralValue
    {
        /// <summary>
        /// Backing value; unsigned views such as ToUInt64 reinterpret the same 64 bits rather than
        /// converting them.
        /// </summary>
        private long longValue;

        /// <summary>
        /// Equal sets 64 and less-than sets 32, while greater leaves the mask 0. For example, left
        /// 3 and right 5 give 32. In unsigned mode -1 is read as 18446744073709551615, so -1
        /// against 1 gives 0, whereas the signed path gives 32.
        /// </summary>
        public static StackValue Compare(StackValue left, StackValue right)
        {
            int flags = 0;
            if ((right.GetFlags() & 1) != 0)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                if (a == b)
                {
                    flags |= 64;
                }
                else if (a < b)
                {
                    flags |= 32;
                }
            }
            else
            {
                long a = left.ToInt64();
                long b = right.ToInt64();
                if (a == b)
                {
                    flags |= 64;
                }
                else if (a < b)
                {
                    flags |= 32;
                }
            }
            return new Int32Value(flags);
        }

        public override ushort ToUInt16()
        {
            return (ushort)longValue;
        }

        public static StackValue ShiftRight(StackValue left, StackValue right)
        {
            // The unsigned path is a logical shift that fills with zeros, while the signed path
            // copies the sign bit. Both mask the count to 0 through 63, so a count of 65 shifts by
            // 1.
            if ((right.GetFlags() & 1) != 0)
            {
                ulong value = left.ToUInt64();
                int shift = right.ToInt32() & 63;
                return new Int64Value((long)(value >> shift));
            }
            long signedValue = left.ToInt64();
            int signedShift = right.ToInt32() & 63;
            return new Int64Value(signedValue >> signedShift);
        }

        public override object GetValue()
        {
            return longValue;
        }

        public override void SetValue(object value)
        {
            longValue = Convert.ToInt64(value);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)longValue;
        }

        public static StackValue Nor(StackValue left, StackValue right)
        {
            // Applies De Morgan's law: ~a & ~b equals ~(a | b).
            ulong a = ~left.ToUInt64();
            ulong b = ~right.ToUInt64();
            return new Int64Value((long)(a & b));
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            // Integer division by zero throws DivideByZeroException on either path. On the signed
            // path the sign follows the dividend, so -7 % 3 is -1.
            if ((right.GetFlags() & 1) != 0)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                return new Int64Value((long)(a % b));
            }
            long x = left.ToInt64();
            long y = right.ToInt64();
            return new Int64Value(x % y);
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            // On a 32-bit process new IntPtr(long) throws for values outside the int range, so the
            // value is cut to its low 32 bits first.
            if (IntPtr.Size == 4)
            {
                value = (int)longValue;
            }
            else
            {
                value = longValue;
            }
            return new IntPtr(value);
        }

        public override UIntPtr ToUIntPtr()
        {
            long value;
            if (UIntPtr.Size != 4)
            {
                value = longValue;
            }
            else
            {
                // Keeps the low 32 bits, so 0x100000005 becomes 5, because a larger value would
                // make the UIntPtr constructor throw on a 32-bit process.
                value = (uint)longValue;
            }
            return new UIntPtr((ulong)value);
        }

        public override double ToDouble()
        {
            // Longs with a magnitude above 2^53 lose low bits in this conversion.
            return longValue;
        }

        public static StackValue WrapLong(StackValue value)
        {
            // Calls the source's ToInt64, so an Int32Value source is sign-extended and -1 stays
            // -1.
            return new Int64Value(value.ToInt64());
        }

        public override int ToInt32()
        {
            return (int)longValue;
        }

        /// <summary>
        /// Bit 1 of the right operand selects unsigned mode. Overflow is recorded on the result
        /// through SetFlags: 4 in unsigned mode, 2 in signed mode.
        /// </summary>
        public static StackValue Multiply(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 1) != 0)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                WideInteger product = new WideInteger();
                product.MultiplyUnsigned(a, b);
                // The result comes from Low. In unsigned mode any nonzero High marks overflow.
                Int64Value result = new Int64Value((long)product.Low);
                if (product.High != 0)
                {
                    result.SetFlags(4);
                }
                return result;
            }
            long x = left.ToInt64();
            long y = right.ToInt64();
            WideInteger signedProduct = new WideInteger();
            signedProduct.MultiplySigned(x, y);
            Int64Value signedResult = new Int64Value((long)signedProduct.Low);
            // In signed mode High must equal the sign fill of Low: 0 when Low is non-negative, -1
            // when it is negative. Any other value marks overflow.
            long expected = (long)signedProduct.Low >= 0 ? 0 : -1;
            // For example, in signed mode 2^62 * 2 has Low 0x8000000000000000, which is negative,
            // so expected is -1. High is 0, so flag 2 is set.
            if ((long)signedProduct.High != expected)
            {
                signedResult.SetFlags(2);
            }
            return signedResult;
        }

        public override char ToChar()
        {
            return (char)longValue;
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            // Two's complement addition gives the same bits for signed and unsigned operands, so
            // no mode check is needed. In the default unchecked context the sum wraps modulo 2^64.
            ulong a = left.ToUInt64();
            ulong b = right.ToUInt64();
            return new Int64Value((long)(a + b));
        }

        public override float ToSingle()
        {
            // The float keeps only 24 significant bits, so larger values are rounded.
            return longValue;
        }

        public override bool IsTrue()
        {
            return longValue != 0;
        }

        public override ulong ToUInt64()
        {
            return (ulong)longValue;
        }

        /// <summary>
        /// Unlike the other Clone methods, this copies the flags too, so an overflow mark
        /// survives the copy.
        /// </summary>
        public override StackValue Clone()
        {
            Int64Value copy = new Int64Value(longValue);
            copy.SetFlags(GetFlags());
            return copy;
        }

        public static StackValue Nand(StackValue left, StackValue right)
        {
            // Applies De Morgan's law: ~a | ~b equals ~(a & b).
            ulong a = ~left.ToUInt64();
            ulong b = ~right.ToUInt64();
            return new Int64Value((long)(a | b));
        }

        public override short ToInt16()
        {
            return (short)longValue;
        }

        public override byte ToByte()
        {
            return (byte)longValue;
        }

        public static StackValue ShiftLeft(StackValue left, StackValue right)
        {
            // Left shift gives the same bits whatever the signedness, so the unsigned flag is not
            // consulted. The count is masked to 0 through 63.
            long value = left.ToInt64();
            int shift = right.ToInt32();
            return new Int64Value(value << (shift & 63));
        }

        public override uint ToUInt32()
        {
            return (uint)longValue;
        }

        public override long ToInt64()
        {
            return longValue;
        }

        public static StackValue Divide(StackValue left, StackValue right)
        {
            long result;
            // Division by zero throws on either path. Signed division truncates toward zero, so -7
            // / 2 is -3.
            if ((right.GetFlags() & 1) != 0)
            {
                ulong a = left.ToUInt64();
                ulong b = right.ToUInt64();
                result = (long)(a / b);
            }
            else
            {
                long x = left.ToInt64();
                long y = right.ToInt64();
                result = x / y;
            }
            return new Int64Value(result);
        }

        public Int64Value(long value)
        {
            longValue = value;
        }
    }

    private sealed partial class Int32Value : IntegralValue
    {
        /// <summary>
        /// Backing value; ToInt64 and ToIntPtr sign-extend it, while ToUInt64 and ToUIntPtr
        /// zero-extend it.
        /// </summary>
        private int intValue;

        public static StackValue Add(StackValue left, StackValue right)
        {
            // The operands are reinterpreted as unsigned, and in the default unchecked context the
            // sum wraps modulo 2^32. For example, int.MaxValue + 1 gives int.MinValue with no
            // flag.
            uint a = left.ToUInt32();
            uint b = right.ToUInt32();
            return new Int32Value((int)(a + b));
        }

        public override object GetValue()
        {
            return intValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)intValue;
        }

        public override uint ToUInt32()
        {
            return (uint)intValue;
        }

        public static StackValue Divide(StackValue left, StackValue right)
        {
            // Division by zero throws DivideByZeroException. The unsigned path reads -1 as
            // 4294967295, so -1 / 2 gives 2147483647, whereas the signed path gives 0.
            if ((right.GetFlags() & 1) != 0)
            {
                uint a = left.ToUInt32();
                uint b = right.ToUInt32();
                return new Int32Value((int)(a / b));
            }
            int x = left.ToInt32();
            int y = right.ToInt32();
            return new Int32Value(x / y);
        }

        public override void SetValue(object value)
        {
            intValue = Convert.ToInt32(value);
        }

        public override byte ToByte()
        {
            return (byte)intValue;
        }

        public static StackValue ShiftRight(StackValue left, StackValue right)
        {
            // Both paths mask the count to 0 through 31. Only the unsigned path fills with zeros,
            // so -8 >> 1 gives 2147483644 there and -4 on the signed path.
            if ((right.GetFlags() & 1) != 0)
            {
                uint value = left.ToUInt32();
                int shift = right.ToInt32() & 31;
                return new Int32Value((int)(value >> shift));
            }
            int signedValue = left.ToInt32();
            int signedShift = right.ToInt32();
            return new Int32Value(signedValue >> (signedShift & 31));
        }

        public override bool IsTrue()
        {
            return intValue != 0;
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            // Same selection as Divide. The signed path takes the dividend's sign and the unsigned
            // path reinterprets both operands first.
            if ((right.GetFlags() & 1) != 0)
            {
                uint a = left.ToUInt32();
                uint b = right.ToUInt32();
                return new Int32Value((int)(a % b));
            }
            int x = left.ToInt32();
            int y = right.ToInt32();
            return new Int32Value(x % y);
        }

        public override short ToInt16()
        {
            return (short)intValue;
        }

        public override IntPtr ToIntPtr()
        {
            return new IntPtr(intValue);
        }

        public override Type GetValueType()
        {
            return typeof(int);
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr((uint)intValue);
        }

        public override float ToSingle()
        {
            return intValue;
        }

        public override long ToInt64()
        {
            return intValue;
        }

        public override double ToDouble()
        {
            return intValue;
        }

        public static StackValue Multiply(StackValue left, StackValue right)
        {
            if ((right.GetFlags() & 1) != 0)
            {
                // Both operands are widened to 64 bits first, so the exact product fits. Any bits
                // above 32 mean overflow: 0x10000 * 0x10000 is 2^32, which stores 0 and sets flag
                // 4.
                ulong product = (ulong)left.ToUInt32() * right.ToUInt32();
                Int32Value result = new Int32Value((int)product);
                if (product != (uint)product)
                {
                    result.SetFlags(4);
                }
                return result;
            }
            // The 64-bit product is exact. It overflows when narrowing changes it: 65536 * 32768
            // is 2^31, which narrows to int.MinValue and sets flag 2.
            long signedProduct = (long)left.ToInt32() * right.ToInt32();
            Int32Value signedResult = new Int32Value((int)signedProduct);
            if (signedProduct != (int)signedProduct)
            {
                signedResult.SetFlags(2);
            }
            return signedResult;
        }

        public static StackValue Nor(StackValue left, StackValue right)
        {
            uint a = ~left.ToUInt32();
            uint b = ~right.ToUInt32();
            return new Int32Value((int)(a & b));
        }

        /// <summary>
        /// Narrows or re-boxes through ToInt32. For a 64-bit source only the low 32 bits are
        /// kept.
        /// </summary>
        public static StackValue WrapInt(StackValue value)
        {
            return new Int32Value(value.ToInt32());
        }

        public static StackValue ShiftLeft(StackValue left, StackValue right)
        {
            int value = left.ToInt32();
            int shift = right.ToInt32();
            // The count is masked to 0 through 31, so shifting 1 by 33 gives 2.
            return new Int32Value(value << (shift & 31));
        }

        public override ulong ToUInt64()
        {
            // The cast to uint zero-extends, so -1 becomes 4294967295 rather than 2^64 - 1.
            return (uint)intValue;
        }

        public override int ToInt32()
        {
            return intValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)intValue;
        }
    }
}
