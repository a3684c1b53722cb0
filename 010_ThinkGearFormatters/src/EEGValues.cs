/*
 * Holds the eight EEG band-power values as floats in a fixed order, delta through highGamma. The
 * array constructor reads that order and ToArray writes it, so the two round-trip; GetEEGBytes
 * serializes those eight values as 32 big-endian bytes.
 */
using System;

namespace ThinkGear.Formatters
{
    /// <summary>
    /// We use this class to keep track of the EEG Power Spectrum values inside the output
    /// stream.
    /// </summary>
    public class EEGValues
    {
        public float delta;
        public float theta;
        public float lowAlpha;
        public float highAlpha;
        public float lowBeta;
        public float highBeta;
        public float lowGamma;
        public float highGamma;

        public EEGValues()
	    {
            this.delta = this.theta = this.lowAlpha = this.highAlpha = 
            this.lowBeta = this.highBeta = this.lowGamma = this.highGamma = 0;
	    }

        /// <summary>
        /// The array must have at least eight elements: extra ones are ignored, and fewer make the
        /// indexing throw.
        /// </summary>
        public EEGValues(Single[] f) : this()
        {
            this.delta = f[0];
            this.theta = f[1];
            this.lowAlpha = f[2];
            this.highAlpha = f[3];
            this.lowBeta = f[4];
            this.highBeta = f[5];
            this.lowGamma = f[6];
            this.highGamma = f[7];
        }

        /// <summary>
        /// Builds a new array on each call, in the order the array constructor reads.
        /// </summary>
        public Single[] ToArray()
        {
            return new Single[]
            {
               this.delta, this.theta, this.lowAlpha, this.highAlpha, this.lowBeta, this.highBeta, this.lowGamma, this.highGamma
            };
        }
    }
}
