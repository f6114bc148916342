/*
 * Holds one file's conversion progress (names, status, stage counters, details, error flag,
 * percentage).
 */
using System;

namespace Voltaic.Convert
{
    struct ConvProgress : ICloneable
    {
        public String filename;
        public String final_filename;
        public ConvStatus status;
        public int stage;
        public int nstages;
        public String details;
        public bool bShowError;
        public double percentage;

        public object Clone()
        {
            // Returns a boxed shallow copy of the struct.
            return this.MemberwiseClone();
        }
    }
}
