/*
 * Password generation modes, strength ratings and combinable character-class flags.
 */
namespace Galvira.Util
{
    public enum PasswordMode { Digits, Text, Random, Crazy };
    public enum PasswordRating { None, Weak, Medium, Strong, VeryStrong };

    [System.Flags]
    public enum PasswordCharClasses
    {
        None = 0x0,
        Digits = 0x1,
        Lower = 0x2,
        Upper = 0x4,
        Ascii = 0x8,
        /// <summary>
        /// Each class is its own bit, so Digits | Upper gives 0x5.
        /// </summary>
        Latin = 0x10
    }
}
