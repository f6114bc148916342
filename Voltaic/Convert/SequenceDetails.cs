using System;

namespace Voltaic.Convert
{
    /// <summary>
    /// A clip split over several files: how many, and the first of them.
    /// </summary>
    struct SequenceDetails
    {
        public int SeqSize;
        public String filename;
    }
}
