namespace Cyravo.ScannerComp.ScanMachine
{
    public class TagManager
    {
        private static int m_iTag = 1;

        /// <summary>
        /// Get next tag
        /// </summary>
        /// <returns>tag</returns>
        public static int GetNextTag()
        {
            // Wrapping before the increment means int.MaxValue is never returned.
            if (m_iTag == int.MaxValue)
            {
                m_iTag = 1;
            }
            return (m_iTag++);
        }

        /// <summary>
        /// Get next tag, starting again at 1 when the reserved range reaches the maximum value
        /// </summary>
        /// <param name="p_iToReserve">number of tags to reserve</param>
        /// <returns>tag</returns>
        public static int GetNextTag(int p_iToReserve)
        {
            if (m_iTag >= int.MaxValue - p_iToReserve)
            {
                m_iTag = 1;
            }
            // Returns the block start: m_iTag 5, reserving 3 gives tags 5 to 7, next 8.
            m_iTag += p_iToReserve;
            return (m_iTag - p_iToReserve);
        }
    }
}
