/*
 * Computes a Luhn check digit over a string of decimal digits and writes it into the last
 * position, returning the input unchanged when it already validates and null for empty or
 * non-digit input.
 */
namespace EFTServer.Terminal
{
    public static class CheckDigit
    {
        private static byte Luhn(byte[] digits)
        {
            bool alt = false;
            int  sum = 0;
            // Walks from the rightmost digit and doubles every second one, so "18" counts 8 plus a
            // doubled 1 (2), and the sum wraps to 0.
            for (int index = digits.Length - 1; index >= 0; index--)
            {
                var digit = (int) digits[index];
                if (alt)
                {
                    digit *= 2;
                    if (digit >= 10) digit = digit - 9;
                }
                alt = !alt;
                sum += digit;
                if (sum >= 10) sum -= 10;
            }
            // A zero sum stays zero; any other sum becomes the amount needed to reach ten.
            if (sum != 0) sum = 10 - sum;
            return (byte) sum;
        }

        public static string Luhn(string value)
        {
            if (value == null) return null;
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (value.Length < 1) return null;
 
            byte[] digits = new byte[value.Length];
            for (var i = 0; i < value.Length; i++)
                if (!byte.TryParse(value.Substring(i, 1), out digits[i]))
                    return null;

            byte sum = Luhn(digits);
            if (sum == 0) return value;
            // The sum counted the digit being replaced, so that digit is added back: "79927398714"
            // gives 9, and 9 + 4 makes the check digit 3.
            return value.Substring(0, value.Length - 1) + (sum + digits[digits.Length - 1]) % 10;
        }
    }
}
