/*
 * Value holder grouping a name, a type string and a VideoData record, set together through the
 * constructor.
 */
using System;

namespace Voltaic.UI
{
    internal struct ProblemType
    {
        public String name, type;
        public VideoData data;

        public ProblemType(String name, String type, VideoData data)
        {
            this.name = name;
            this.type = type;
            this.data = data;
        }
    }
}
