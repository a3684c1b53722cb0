using System;
using System.Collections.Generic;

namespace ThinkGear.Formatters
{
    /// <summary>
    /// Struct representing a single data element that appears in the
    /// output stream.
    /// </summary>
    public struct DataFragment
    {
        //All the valid values that can be in the output stream.
        public enum Types
        {
            /// <summary>
            /// This is the missing part of the cons operator of the FragmentList, 
            /// very useful when parsing.
            /// </summary>
            PacketBoundary,
            /// <summary>
            /// The remaining types match the values that FragmentList keeps in its snapshot.
            /// </summary>
            PoorSignal,
            Attention,
            Meditation,
            EEGValues,
            Raw
        }

        public Types type; //The type of the fragment
        /// <summary>
        /// Boxed value. Add casts it by type, so an Attention, Meditation or PoorSignal value must
        /// be an Int32 and a Raw value a float, or the cast throws.
        /// </summary>
        public object value; //The value attached to this fragment

        public DataFragment(Types type, object v)
        {
            this.type = type;
            this.value = v;
        }
    }

    /// <summary>
    /// This is a special List that allows us to keep track of how many of 
    /// each element are in the output stream.  We use this to trap errors and
    /// null packets and make sure that they are not sent to the client.
    /// </summary>
    public class FragmentList : List<DataFragment>
    {
        /// <summary>
        /// Keeps track of the last value/s seen in the out stream. This way we always send *something* to the caller
        /// </summary>
        struct HeadsetStateSnapshot
        {
            /// <summary>
            /// The combined value of the attention values seen in the stream (i.e. the last non-zero value)
            /// </summary>
            public int attention;
            public int meditation;
            public int poorSignal;
            public float raw;
            public EEGValues eegValues;
        }

        //The combined values for all the fragments we've seen
        private HeadsetStateSnapshot latestData;

        //Simple helper function to build fragments of a given time
        public void Add<T>(DataFragment.Types d, T v)
        {
            // Boxes v into a fragment and goes through the tracking Add below.
            this.Add(new DataFragment(d, v));
        }

        /// <summary>
        /// Hides List.Add with new, so calls made through a List&lt;DataFragment&gt; reference skip
        /// the snapshot update.
        /// </summary>
        public new void Add(DataFragment d)
        {
            // Every fragment is stored, and the snapshot keeps only the last value for each type.
            base.Add(d);

            //We also keep a version of the last fragment we've seen for each packet type
            //We use this when a repeated fragmentlist comes in
            switch (d.type)
            {
                // PacketBoundary and unknown types are stored in the list but do not change the
                // snapshot.
                case DataFragment.Types.Attention:
                    this.latestData.attention = (Int32)d.value;
                    break;
                case DataFragment.Types.EEGValues:
                    this.latestData.eegValues = (EEGValues)d.value;
                    break;
                case DataFragment.Types.Meditation:
                    this.latestData.meditation = (Int32)d.value;
                    break;
                case DataFragment.Types.PoorSignal:
                    this.latestData.poorSignal = (Int32)d.value;
                    break;
                case DataFragment.Types.Raw:
                    this.latestData.raw = (float)d.value;
                    break;
            } //end switch
        } //end Add

        //Get accessors
        public Int32 Attention
        {
            // The snapshot fields start at 0, or null for EEGValues, until a fragment of that type
            // is added.
            get { return this.latestData.attention; }
        }

        public Int32 Meditation
        {
            get { return this.latestData.meditation; }
        }

        public Int32 PoorSignal
        {
            get { return this.latestData.poorSignal; }
        }

        public EEGValues EEGValues
        {
            get { return this.latestData.eegValues; }
        }

        public float Raw
        {
            get { return this.latestData.raw; }
        }
    }
}
