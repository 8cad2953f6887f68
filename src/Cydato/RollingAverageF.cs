/*
 * Keeps a running sum over a fixed-size ring of float samples, so Average gives the mean of up to
 * the last Length values without re-adding them, and the oldest sample is overwritten once the
 * ring is full.
 */
using System;

//this to analyse average frame rates

namespace Cydato
{
    [Serializable]
    class RollingAverageF
    {
        float _total;
        int _numSamples; // how many are actually in the array
        protected float[] samples;
        int current;

        public RollingAverageF(int size)
        {
            samples = new float[size];
        }

        public int Length { get { return samples.Length; } }

        public float Total { get { return _total; } }

        public int NumSamples { get { return _numSamples; } }


        public float Average
        {
            get { if (_numSamples != 0) return _total / _numSamples; return 0; }  // the last condition wont ever happen realistically
        }

        public float LastValue
        {
            get
            {
                return samples[current];
            }
        }

        /// <summary>
        /// Moves current forward before writing, then subtracts the value being overwritten, which
        /// is zero while the ring is still filling. Example with size 3: adding 5, 7, 9 and 11
        /// leaves total 27, NumSamples 3 and Average 9, because 11 replaced 5.
        /// </summary>
        public void AddValue(float val)
        {
            current = (current + 1) % samples.Length;
            _total -= samples[current];
            samples[current] = val;
            _total += val;
            if (_numSamples < samples.Length) _numSamples++;
        }

        /// <summary>
        /// Counts back from the newest sample: with Length 3 and current 1, n = 1 gives (1 + 3 - 1)
        /// % 3 = 0.
        /// </summary>
        public float  GetPreviosValue(int n)  // 0 = current, 1 = previous, ...
        {
            
            int nv = (current + Length - n) % Length;
            return samples[nv]; 
        }
    }
}
