/*
 * Declares a three-member enumeration with explicit values 0 to 2.
 */
namespace App.Printing
{
    public enum Level
    {
        /// <summary>
        /// Zero is what default(Level) yields.
        /// </summary>
        Zero = 0,
        
        One = 1,
        
        Two = 2,
    }
}
