/*
 * Caps term frequency at 1: a repeated term scores like one occurrence.
 */
using System;
using System.Linq;

namespace NCIndex
{
    public class Similarity : Lucene.Net.Search.Similarities.DefaultSimilarity
    {
        public override float Tf(float freq)
        {
            return Math.Min(base.Tf(freq), 1);
        }
    }
}
