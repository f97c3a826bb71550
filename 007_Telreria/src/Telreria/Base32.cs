using System;

namespace Telreria
{
    /// <summary>
    /// Converts between raw bytes and RFC 4648 Base32 text (A-Z then 2-7), packing 5 bits per
    /// character and 8 characters per 5 bytes.
    /// </summary>
    public class Base32
    {
        /// <summary>
        /// Input length must be a multiple of 8 including '=' padding; lowercase letters decode
        /// like uppercase.
        /// </summary>
        public static byte[] ToBytes(string input)
        {
            if (string.IsNullOrEmpty(input))
                throw new ArgumentNullException("Null Input");

            // The length check runs before padding is trimmed, so "MZXW6===" (8 chars) passes but
            // unpadded "MZXW6" does not.
            int charsRemaining;
            Math.DivRem(input.Length, 8, out charsRemaining);
            if (charsRemaining != 0)
                throw new ArgumentOutOfRangeException("Input must be a multiple of 8.");

            // Remove padding
            input = input.TrimEnd('=');

            // At most 8 characters will output 5 bytes
            int numBytes = input.Length * 5 / 8;
            // Trailing partial bits are dropped by the integer division: 5 data chars give 25
            // bits, so 25/8 = 3 bytes.
            byte[] outputBytes = new byte[numBytes];

            byte outputByte = 0;
            // Counts free bits left in outputByte, always between 1 and 8 while a byte is being
            // filled.
            byte bitsRemaining = 8;
            int mask = 0;
            int arrayIndex = 0;

            foreach (char c in input)
            {
                int cValue = CharToValue(c);
                if (bitsRemaining > 5)
                {
                    // currentByte will fit in what remains of the outputByte.
                    mask = cValue << (bitsRemaining - 5);
                    outputByte = (byte)(outputByte | mask);
                    bitsRemaining -= 5;
                }
                else
                {
                    // only some of currentByte will fit in outputByte
                    // use remaining bits of currentByte to start the next byte.
                    mask = cValue >> (5 - bitsRemaining);
                    outputByte = (byte)(outputByte | mask);
                    outputBytes[arrayIndex++] = outputByte;

                    // setup next byte with remaining bits.
                    outputByte = (byte)(cValue << (8 - (5 - bitsRemaining)));
                    // The byte was flushed, and 5 - bitsRemaining of its bits went into the new
                    // byte, so it has 8 - (5 - old) = old + 3 free.
                    bitsRemaining += 3; // subtract 5, add 8.
                }
            }

            // if we didn't end with a full byte
            if (arrayIndex != numBytes)
            {
                // Only reached when leftover bits complete a byte not yet flushed; bits short of a
                // byte are discarded.
                outputBytes[arrayIndex] = outputByte;
            }

            return outputBytes;
        }

        /// <summary>
        /// Output is always padded with '=' to a multiple of 8 characters; empty or null input
        /// throws rather than returning "".
        /// </summary>
        public static string ToString(byte[] input)
        {
            if (input == null || input.Length == 0)
                throw new ArgumentNullException("input");

            // Base32 encodes 5 bits in a character. 
            // Round up to the nearest 5
            int outputLength = (int)(Math.Ceiling((double)input.Length / 5) * 8);
            char[] output = new char[outputLength];

            byte workingValue = 0;
            // Here bitsRemaining is how many bits the current character still needs from the next
            // byte.
            byte bitsRemaining = 5;
            int index = 0;

            foreach (byte b in input)
            {
                // mask away the top bits, we don't want them. 11111000 >> (8 - bitsRemaining)
                workingValue = (byte)(workingValue | (b >> (8 - bitsRemaining)));
                output[index++] = ValueToChar(workingValue);

                // With fewer than 4 bits taken, at least 5 remain in this byte, enough for a whole
                // second character.
                if (bitsRemaining < 4)
                {
                    // use the bits that aren't part of this byte already.
                    workingValue = (byte)((b >> (3 - bitsRemaining)) & 31);
                    output[index++] = ValueToChar(workingValue);
                    bitsRemaining += 5;
                }

                bitsRemaining -= 3;
                // Carries the byte's unused low bits, shifted into the top of the next 5-bit
                // value.
                workingValue = (byte)((b << bitsRemaining) & 31);
            }

            // We may have one more character left to add if the input wasn't a multiple of 5.
            if (index != outputLength)
            {
                // The leftover low bits form one last character, e.g. 1 byte gives 2 chars then 6
                // '=' to reach 8.
                output[index++] = ValueToChar(workingValue);
                // Add padding
                while (index != outputLength)
                {
                    output[index++] = '=';
                }
            }
            return new string(output);
        }

        private static int CharToValue(char c)
        {
            int value = c;

            //65-90 == uppercase letters
            if (value < 91 && value > 64)
            {
                return value - 65;
            }
            //50-55 == numbers 2-7
            if (value < 56 && value > 49)
            {
                // Digits '2'..'7' (50..55) map to values 26..31, hence the offset of 24.
                return value - 24;
            }
            //97-122 == lowercase letters
            if (value < 123 && value > 96)
            {
                return value - 97;
            }

            throw new ArgumentException($"Character '{c}' is not a Base32 character.", nameof(c));
        }

        private static char ValueToChar(byte b)
        {
            if (b < 26)
            {
                return (char)(b + 65);
            }

            if (b < 32)
            {
                // Values 26..31 map back to '2'..'7'.
                return (char)(b + 24);
            }

            throw new ArgumentException($"Byte is not a value Base32 value.", nameof(b));
        }

        /// <summary>
        /// Returns false instead of throwing for blank text, wrong length or any non-Base32
        /// character.
        /// </summary>
        public static bool ValidateBase32(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                Base32.ToBytes(value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
