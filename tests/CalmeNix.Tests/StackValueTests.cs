/*
 * Checks the Int32 and Int64 stack cells through reflection. Value builds a cell with its private
 * constructor and sets its flags, Call runs a static operation of a nested type, and Get runs a
 * parameterless instance method. The single test covers overflow flags on multiplication, unsigned
 * mode in compare and right shift, and shift counts wider than the cell.
 */
using System;
using System.Reflection;
using Xunit;

namespace CalmeNix.Tests
{
    /// <summary>
    /// The stack values are private to BytecodeWriter and nothing calls them yet, so they are
    /// reached through reflection.
    /// </summary>
    public class StackValueTests
    {
        /// <summary>
        /// Matches members of any visibility, instance or static, so private nested types and their
        /// methods are found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static object Value(string type, object value, int flags = 0)
        {
            // The value is passed boxed as the only constructor argument, so its runtime type must
            // fit the cell: Int64Value needs a long, hence 2L.
            object cell = Activator.CreateInstance(typeof(BytecodeWriter).GetNestedType(type, Any), Any, null, new[] { value }, null);
            cell.GetType().GetMethod("SetFlags", Any).Invoke(cell, new object[] { flags });
            return cell;
        }

        private static object Call(string type, string method, params object[] args)
        {
            return typeof(BytecodeWriter).GetNestedType(type, Any).GetMethod(method, Any).Invoke(null, args);
        }

        private static object Get(object cell, string method)
        {
            return cell.GetType().GetMethod(method, Any).Invoke(cell, null);
        }

        [Fact]
        public void OverflowFlagsUnsignedModeCompareAndShifts()
        {
            // long.MaxValue * 2 wraps to -2 and sets flag 2, signed overflow.
            object product = Call("Int64Value", "Multiply", Value("Int64Value", long.MaxValue), Value("Int64Value", 2L));
            Assert.Equal(-2L, Get(product, "GetValue"));
            Assert.Equal(2, Get(product, "GetFlags"));
            product = Call("Int64Value", "Multiply", Value("Int64Value", -3L), Value("Int64Value", 4L));
            Assert.Equal(-12L, Get(product, "GetValue"));
            Assert.Equal(0, Get(product, "GetFlags"));
            // Flag 1 on the second operand alone puts the product in unsigned mode. There -1 reads
            // as ulong.MaxValue, so doubling it overflows and sets flag 4, which Clone keeps.
            product = Call("Int64Value", "Multiply", Value("Int64Value", -1L), Value("Int64Value", 2L, 1));
            Assert.Equal(4, Get(product, "GetFlags"));
            Assert.Equal(4, Get(Get(product, "Clone"), "GetFlags"));
            // 65536 * 32768 = 2^31, one past int.MaxValue, so the result wraps to int.MinValue.
            product = Call("Int32Value", "Multiply", Value("Int32Value", 65536), Value("Int32Value", 32768));
            Assert.Equal(int.MinValue, Get(product, "GetValue"));
            Assert.Equal(2, Get(product, "GetFlags"));

            // In unsigned mode -1 is the largest value and the result is 0; in signed mode the
            // same operands give 32.
            Assert.Equal(0, Get(Call("Int64Value", "Compare", Value("Int64Value", -1L), Value("Int64Value", 1L, 1)), "GetValue"));
            Assert.Equal(32, Get(Call("Int64Value", "Compare", Value("Int64Value", -1L), Value("Int64Value", 1L)), "GetValue"));

            // A count of 65 acts as 1, since 65 & 63 = 1. The signed shift keeps the sign bit,
            // while the unsigned shift of -1 gives long.MaxValue.
            Assert.Equal(long.MinValue >> 1, Get(Call("Int64Value", "ShiftRight", Value("Int64Value", long.MinValue), Value("Int32Value", 65)), "GetValue"));
            Assert.Equal(long.MaxValue, Get(Call("Int64Value", "ShiftRight", Value("Int64Value", -1L), Value("Int32Value", 65, 1)), "GetValue"));
            // 63 & 31 = 31 for a 32-bit cell, so 1 << 31 gives 0x80000000.
            Assert.Equal(unchecked((int)0x80000000u), Get(Call("Int32Value", "ShiftLeft", Value("Int32Value", 1), Value("Int32Value", 63)), "GetValue"));
        }
    }
}
