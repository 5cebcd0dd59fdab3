namespace Evvefen.StripLib.Diceware
{
    /// <summary>
    /// The embedded diceware list as an array in dice order (11111 first, 66666 last), so a word's
    /// index is its base-7776 digit in WordList. It is read from the same Diceware.txt resource
    /// that Diceware uses, whose dictionary keeps the file's order.
    /// </summary>
    public static class DicewareData
    {
        public static readonly string[] WORDS = new Diceware().GetAllWords();
    }
}
