/// <summary>
/// Decodes a string character by character: each low byte is XORed with the count of characters
/// remaining from that position, each high byte with the index, and the result is interned.
/// </summary>
public class StringDecoder
{
    public StringDecoder()
    {
    }

    public static string Decode(string encoded)
    {
        int length = encoded.Length;
        char[] decoded = new char[length];
        for (int index = 0; index < length; index++)
        {
            char current = encoded[index];
            byte lowByte = (byte)(current ^ (length - index));
            byte highByte = (byte)((current >> 8) ^ index);
            decoded[index] = (char)((highByte << 8) | lowByte);
        }
        return string.Intern(new string(decoded));
    }
}
