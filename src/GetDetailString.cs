/*
 * Builds System.Numerics.BigInteger values from decimal text by appending a chosen number of zeros
 * to a digit string, which multiplies its value by that power of ten. It also offers helpers for
 * integer powers, for multiplying any number of values, and for UTF-8 bytes.
 */
using System.Linq;
using System.Numerics;
using System.Text;

namespace JalbeRix
{
    /// <summary>
    /// 大数比
    /// </summary>
    public static class GetDetailString
    {
        static string _tempStr = "0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
        public static string GetUsefulString(string first, int cover)
        {
            StringBuilder sb = new StringBuilder(first);
            int pasNum = _tempStr.Length;
            // Zeros are appended as whole copies of the block plus a partial tail, so cover equals
            // count times the block length plus less. A cover of 0 or less returns first
            // unchanged, because neither append runs.
            int count = cover / pasNum;
            int less = cover % pasNum;
            for (int i = 0; i < count; i++)
            {
                sb.Append(_tempStr);
            }
            if (less >0)
            {
                sb.Append(_tempStr, 0, less);
            }

            return sb.ToString();
        }
        public static BigInteger GetBigInteger(string first, int cover)
        {
            return BigInteger.Parse(GetUsefulString(first, cover));
        }
        public static BigInteger PowInt(int first,int cover)
        {
            // With cover 0 the result is 1 for any first, including 0.
            if (cover == 0)
                return new BigInteger(1);
            return BigInteger.Pow(first, cover);
        }
        public static BigInteger GetListMultiply(params BigInteger[] list)
        {
            // Starting from 1 makes an empty argument list return 1.
            BigInteger result = new BigInteger(1);
            for (int i = 0; i < list.Length; i++)
            {
                result *= list[i];
            }
            return result;
        }
        public static byte[] GetBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }
    }
}
