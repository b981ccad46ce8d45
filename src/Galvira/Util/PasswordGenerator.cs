/*
 * Generates random passwords from fixed character sets or as pronounceable lowercase text, and
 * estimates a password's strength in bits along with a rating band. Randomness comes from
 * CryRandom, four bytes per character reduced modulo the pool length. GetStrength infers the pool
 * from the widest character class present, and GetRating maps the resulting bit count to one of
 * four ratings.
 */
using System;
using System.Text;
using Galvira.Crypto;

namespace Galvira.Util
{
  /// <summary>
  /// Generates random passwords
  /// </summary>
  public static class PasswordGenerator
  {
    private const string DIGITS = "0123456789";
    private const string LOWER = "abcdefghijklmnopqrstuvwxyz";
    private const string UPPER = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string SPECIAL = "!\"#$%&()*+,-./:;<=>?@[\\]_{|}";

    /// <summary>
    /// Strengths below this many bits are rated Weak by GetRating.
    /// </summary>
    public const int MINSTRENGTH = 56;
    /// <summary>
    /// Anything below 0x7F that is not a digit or letter, including space and punctuation, counts
    /// as Ascii; every code from 0x7F up counts as Latin.
    /// </summary>
    static public PasswordCharClasses GetCharClass(char ch)
    {
      if ((ch >= '0') && (ch <= '9'))
        return PasswordCharClasses.Digits;
      if ((ch >= 'a') && (ch <= 'z'))
        return PasswordCharClasses.Lower;
      if ((ch >= 'A') && (ch <= 'Z'))
        return PasswordCharClasses.Upper;
      if (ch < 0x7F)
        return PasswordCharClasses.Ascii;
      return PasswordCharClasses.Latin;
    }

    /// <summary>
    /// ORs together the class of each character; an empty string gives None.
    /// </summary>
    static public PasswordCharClasses GetCharClasses(string sPassword)
    {
      PasswordCharClasses classes = PasswordCharClasses.None;
      for (int i = 0; i < sPassword.Length; i++)
        classes |= GetCharClass(sPassword[i]);
      return classes;
    }

    /// <summary>
    /// Worked example: "abcd1234" has Lower and Digits, so the Lower pool applies; 338816 * 8 +
    /// 0x8000 = 2743296, and shifting right by 16 gives 41 bits, which rates Weak. Adding 0x8000
    /// first rounds to the nearest bit.
    /// </summary>
    static public int GetStrength(string sPassword, int nIterations = 0)
    {
      // Determine pool size
      PasswordCharClasses passwordClasses = GetCharClasses(sPassword);
      // Each constant is the bits per character for its pool scaled by 65536, and only the widest
      // class found picks it; an empty password keeps 0.
      int poolSize = 0;
      if ((passwordClasses & PasswordCharClasses.Latin) != 0)
        poolSize = 497088;  // pool has 192 characters
      else if ((passwordClasses & PasswordCharClasses.Ascii) != 0)
        poolSize = 430562;   // pool has 95 characters
      else if ((passwordClasses & PasswordCharClasses.Upper) != 0)
        poolSize = 390214;   // pool has 62 characters
      else if ((passwordClasses & PasswordCharClasses.Lower) != 0)
        poolSize = 338816;   // pool has 36 characters, also used for text mode
      else if ((passwordClasses & PasswordCharClasses.Digits) != 0)
        poolSize = 217705;  // pool has 10 characters

      // Calculate password strength in bits
      //
      // bits * passwordLength
      // ---------------------
      //       65536
      //
      int nStrength = (poolSize * sPassword.Length + 0x8000) >> 16;

      // Factor extra iterations
      if (nIterations > 0)
      {
        // Each doubling of iterations adds one bit, from +1 at 2 up to a cap of +10 at 1024 or
        // more; a count of 1 adds nothing.
        if (nIterations >= 1024)
          nStrength += 10;
        else if (nIterations >= 512)
          nStrength += 9;
        else if (nIterations >= 256)
          nStrength += 8;
        else if (nIterations >= 128)
          nStrength += 7;
        else if (nIterations >= 64)
          nStrength += 6;
        else if (nIterations >= 32)
          nStrength += 5;
        else if (nIterations >= 16)
          nStrength += 4;
        else if (nIterations >= 8)
          nStrength += 3;
        else if (nIterations >= 4)
          nStrength += 2;
        else if (nIterations >= 2)
          nStrength += 1;
      }

      return nStrength;
    }

    /// <summary>
    /// Bands: below 56 is Weak, 56 to 63 Medium, 64 to 71 Strong, and 72 and up VeryStrong.
    /// </summary>
    static public PasswordRating GetRating(int nStrength)
    {
      PasswordRating rating;

      if (nStrength < PasswordGenerator.MINSTRENGTH)
      { // poor for general purposes, acceptable for infrequent use
        rating = PasswordRating.Weak;
      }
      else if (nStrength < 0x40) // 64
      { // adequate for general purposes, including on-line banking
        rating = PasswordRating.Medium;
      }
      else if (nStrength < 0x48) // 72
      { // strong, good for frequent use
        rating = PasswordRating.Strong;
      }
      else
      { // too strong to be memorized
        rating = PasswordRating.VeryStrong;
      }

      return rating;
    }

    /// <summary>
    /// Text mode takes the pronounceable path; every other mode draws each position from
    /// GetCharset's set.
    /// </summary>
    public static string Generate(int nLength, PasswordMode nMode)
    {
      if (nMode == PasswordMode.Text)
        return GenerateText(nLength);

      return Generate(nLength, GetCharset(nMode));
    }

    public static string GenerateText(int nLength)
    {
      StringBuilder sb = new StringBuilder(nLength);
      byte[] vRnd = new byte[4];
      for (int i = 0; i < nLength; i++)
      {
        CryRandom.FillRandomBytes(vRnd, 0, 4);
        uint nRand = BitConverter.ToUInt32(vRnd, 0);
        // The first letter comes from all 26; the second, and the last when the length is at least
        // 3, alternate between vowel and consonant relative to the previous letter, with y treated
        // as a consonant.
        string sPool = LOWER;

        // Second and last letters alternate between consonant and vowel
        if ((i == 1) || (i >= 2) && (i == (nLength - 1)))
        {
          bool fIsVowel = "aeiou".IndexOf(sb[i - 1]) >= 0;
          if (fIsVowel)
            sPool = "bcdfghjklmnpqrstvwxyz";
          else
            sPool = "aeiou";
        }
        // Otherwise restrict the number of consecutive consonants or vowels to 2
        else if (i >= 2)
        {
          // Between those positions, two vowels force a consonant, two consonants or a preceding v
          // or w force a vowel, and a mixed pair allows any letter; after "ba" the third letter
          // may be anything.
          bool fIsVowel2 = "aeiou".IndexOf(sb[i - 2]) >= 0;
          bool fIsVowel1 = "aeiou".IndexOf(sb[i - 1]) >= 0;
          bool fHasSpecialForm = "vw".IndexOf(sb[i - 1]) >= 0;
          if (fHasSpecialForm)
            sPool = "aeiou";
          else if (fIsVowel2 && fIsVowel1)
            sPool = "bcdfghjklmnpqrstvwxyz";
          else if (!fIsVowel2 && !fIsVowel1)
            sPool = "aeiou";
          else
            sPool = LOWER;
        }

        // Select a character from the pool
        uint nCount = (uint)sPool.Length;
        sb.Append(sPool[(int)(nRand % nCount)]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// A length of 0 returns an empty string.
    /// </summary>
    public static string Generate(int nLength, string sCharset)
    {
      StringBuilder sb = new StringBuilder(nLength);
      byte[] vRnd = new byte[4];
      for (int i = 0; i < nLength; i++)
      {
        CryRandom.FillRandomBytes(vRnd, 0, 4);
        uint nRand = BitConverter.ToUInt32(vRnd, 0);
        uint nCount = (uint)sCharset.Length;
        sb.Append(sCharset[(int)(nRand % nCount)]);
      }
      return sb.ToString();
    }

    public static string GetCharset(PasswordMode nMode)
    {
      // Modes other than the four cases leave the result null; the Text case is reached only by
      // direct calls, because Generate sends Text to GenerateText.
      string sCharset = null;
      switch (nMode)
      {
        case PasswordMode.Digits:
          sCharset = DIGITS;
          break;
        case PasswordMode.Text:
          sCharset = LOWER;
          break;
        case PasswordMode.Random:
          sCharset = DIGITS + LOWER + UPPER;
          break;
        case PasswordMode.Crazy:
          sCharset = DIGITS + LOWER + UPPER + SPECIAL;
          break;
      }
      return sCharset;
    }

  }


}
