/*
 * Defines the value cells of the writer's stack. The abstract base carries the flag bits and
 * derives every narrower or wider conversion from ToInt32 unless a subclass overrides it. The
 * integral layer answers ToIntegral with the cell itself. WideInteger splits a 128-bit product
 * into two 64-bit halves. The Bool, Byte and Int32 cells are partial classes that add only a
 * GetValue, a constructor or a Clone here.
 */
using System;
using System.Numerics;

public partial class BytecodeWriter
{
    /// <summary>
    /// A value on the writer's stack. The flags travel with it: bit 1 asks the operation for
    /// unsigned mode, 2 and 4 mark a signed and an unsigned overflow. Conversions not overridden go
    /// through ToInt32.
    /// </summary>
    private abstract class StackValue
    {
        /// <summary>
        /// The bits are as the summary gives them. SetFlags overwrites all of them at once, so
        /// setting one bit means OR-ing it into GetFlags() first.
        /// </summary>
        private int flags;

        public int GetFlags()
        {
            return flags;
        }

        public void SetFlags(int value)
        {
            flags = value;
        }

        public abstract StackValue Clone();

        public abstract object GetValue();

        public abstract void SetValue(object value);

        public abstract int ToInt32();

        public abstract IntegralValue ToIntegral();

        /// <summary>
        /// Returns the runtime type of the boxed value, so a BoolValue reports bool. GetValue is
        /// called on every use.
        /// </summary>
        public virtual Type GetValueType()
        {
            return GetValue().GetType();
        }

        /// <summary>
        /// Zero is false and every other ToInt32 result is true.
        /// </summary>
        public virtual bool IsTrue()
        {
            return ToInt32() != 0;
        }

        /// <summary>
        /// The narrowing defaults keep the low bits of ToInt32 in C#'s default unchecked context:
        /// 300 gives 44 as a byte, and -1 gives 65535 as a ushort.
        /// </summary>
        public virtual sbyte ToSByte()
        {
            return (sbyte)ToInt32();
        }

        public virtual byte ToByte()
        {
            return (byte)ToInt32();
        }

        public virtual short ToInt16()
        {
            return (short)ToInt32();
        }

        public virtual ushort ToUInt16()
        {
            return (ushort)ToInt32();
        }

        public virtual char ToChar()
        {
            return (char)ToInt32();
        }

        public virtual uint ToUInt32()
        {
            return (uint)ToInt32();
        }

        /// <summary>
        /// Widens with sign extension, so an Int32 of -1 stays -1.
        /// </summary>
        public virtual long ToInt64()
        {
            return ToInt32();
        }

        /// <summary>
        /// Goes through ToUInt32 and so zero-extends: -1 becomes 4294967295, not ulong.MaxValue.
        /// </summary>
        public virtual ulong ToUInt64()
        {
            return ToUInt32();
        }

        public virtual float ToSingle()
        {
            return ToInt32();
        }

        public virtual double ToDouble()
        {
            return ToInt32();
        }

        public virtual IntPtr ToIntPtr()
        {
            return new IntPtr(ToInt32());
        }

        /// <summary>
        /// Also zero-extends through ToUInt32.
        /// </summary>
        public virtual UIntPtr ToUIntPtr()
        {
            return new UIntPtr(ToUInt32());
        }
    }

    /// <summary>
    /// An integer cell that arithmetic works on directly.
    /// </summary>
    private abstract class IntegralValue : StackValue
    {
        public override IntegralValue ToIntegral()
        {
            return this;
        }
    }

    /// <summary>
    /// The full 128-bit product of two 64-bit integers: Low holds the truncated 64-bit result and
    /// High the upper 64 bits.
    /// </summary>
    private sealed class WideInteger
    {
        public ulong High { get; private set; }

        public ulong Low { get; private set; }

        /// <summary>
        /// Each multiply overwrites both halves, so one instance can be reused for the next
        /// product.
        /// </summary>
        public void MultiplyUnsigned(ulong a, ulong b)
        {
            Split((BigInteger)a * b);
        }

        public void MultiplySigned(long a, long b)
        {
            Split((BigInteger)a * b);
        }

        /// <summary>
        /// The mask keeps the bottom 64 bits of the two's complement product. The right shift
        /// floors, so a negative product keeps all-ones upper bits, and the cast through long
        /// carries that pattern into the ulong. For example, -1 times 2 gives -2, so Low is
        /// 0xFFFFFFFFFFFFFFFE and High is 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        private void Split(BigInteger product)
        {
            Low = (ulong)(product & ulong.MaxValue);
            High = (ulong)(long)(product >> 64);
        }
    }

    private sealed partial class BoolValue
    {
        private bool flag;

        public override object GetValue()
        {
            return flag;
        }
    }

    private sealed partial class ByteValue
    {
        public ByteValue(byte value)
        {
            byteValue = value;
        }
    }

    private sealed partial class Int32Value
    {
        public Int32Value(int value)
        {
            intValue = value;
        }

        public override StackValue Clone()
        {
            return new Int32Value(intValue);
        }
    }
}
