using System;

namespace Retail.DataAccess
{
    /// <summary>
    /// Progress Rate의 값을 Event Args에 담아낸다. 
    /// </summary>
    [Serializable]
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Kept so callers must always supply a total and a value.
        /// </summary>
        private ProgressEventArgs()
        {
        }

        public ProgressEventArgs(int total, int value)
        {
            // A total of zero counts as one, so the division below cannot fail.
            if (total == 0)
                total = 1;

            Total = total;
            Value = value;
            // Rate is a percentage; for example total 4 and value 1 give 25.
            Rate = (decimal)value / total * 100;

        }

        public int Total { get; private set; }
        public int Value { get; private set; }
        public decimal Rate { get; private set; }
    }
}
