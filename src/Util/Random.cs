using System;

namespace ViperEngine.Util
{
    /// <summary>
    /// Seed-able Random number generators.
    /// </summary>
    public static class Random
    {
        public static ulong GetUInt64( ulong i, ulong seed )
        {
            // The seed is rotated left by 43 bits, since 43 + 21 = 64, before being mixed in, so
            // seed and counter land in different bit positions.
            i ^= ( seed << 43 | seed >> 21 );
            // Multiplication wraps modulo 2^64. The code sits in the default unchecked context, so
            // overflow is expected and does not throw.
            i *= 13019161506315154093L;
            i ^= i >> 28;
            // This is a left rotation by 12, because 12 + 52 = 64.
            i = ( ( i << 12 ) | ( i >> 52 ) );
            i ^= i >> 32;
            i ^= seed;
            i *= 13019161506315154093L;
            i ^= i >> 28;
            i ^= i >> 23;
            return i;
        }
        
        /// <summary>
        /// give it a counter like thing like a frame/iteration number you need a random number for and a seed.
        /// </summary>
        public static int GetInt(ulong i, ulong seed)
        {
            return (int)(GetUInt64(i, seed));
        }
        /// <summary>
        /// give it a counter like thing like a frame/iteration number you need a random number for and a seed.
        /// </summary>
        public static void GetInt(ulong i, ulong seed, out int r1, out int  r2)
        {
            var t = GetUInt64(i, seed);
            // r1 takes the low 32 bits and r2 the high 32 bits of a single hash, so both come from
            // one call and never overlap.
            r1 = (int)t;
            r2 = (int)(t >> 32);
        }
        /// <summary>
        /// give it a counter like thing like a frame/iteration number you need a random number for and a seed.
        /// </summary>
        public static float GetFloat(ulong i, ulong seed)
        {
            // The result is the hash divided by 2^64 - 1, which falls in [0, 1]. The rounding to
            // float can yield exactly 1.0 for the largest values.
            return (float)(GetUInt64(i,seed) / (double)UInt64.MaxValue);
        }
    }
}
