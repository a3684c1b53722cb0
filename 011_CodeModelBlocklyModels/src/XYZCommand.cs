/*
 * Turns a three-letter axis command into a swizzle that rebuilds a vector from the chosen input
 * components, with an optional scale mode that turns percentages into factors.
 */
using Microsoft.Xna.Framework;

using System;
using System.Linq;


namespace CodeModel.Blockly.Models
{
    public class XYZCommand
    {
        const float SCALE_MULTIPLIER = 0.01f; // we accept the incoming values as actual percentage but the actual scale will be scaled down

        public readonly char[] channels;
        public readonly bool isUsingSingleChannel;

        /// <summary>
        /// Only the first three characters, lowercased, are used, so the command needs at least
        /// three; any character other than x, y or z leaves that output slot at zero.
        /// </summary>
        public XYZCommand(string command)
        {
            command = command.ToLower();

            this.channels = new char[]
            {
                command[0], command[1], command[2]
            };

            char[] options = new char[] { 'x', 'y', 'z' };
            bool[] qty = new bool[]
            {
                options.Contains(channels[0]),
                options.Contains(channels[1]),
                options.Contains(channels[2])
            };

            // True when exactly one of the three slots names an axis, as in "x--"; "xy-" gives
            // false.
            this.isUsingSingleChannel = (qty[0] && !qty[1] && !qty[2]) || //x
                (!qty[0] && qty[1] && !qty[2]) || //y
                (!qty[0] && !qty[1] && qty[2]); // z
        }

        /// <summary>
        /// Output slot i takes the input component named by channels[i]; for "zyx" and (1,2,3) the
        /// result is (3,2,1).
        /// </summary>
        public Vector3 Process(Vector3 input, bool isScale = false)
        {
            System.Numerics.Vector3 output = System.Numerics.Vector3.Zero;
            for (int i = 0; i < 3; i++)
            {
                switch (channels[i])
                {
                    case 'x':
                        output[i] = input.X;
                        break;

                    case 'y':
                        output[i] = input.Y;
                        break;

                    case 'z':
                        output[i] = input.Z;
                        break;
                }
            }

            // In scale mode the result is multiplied by 0.01 and any zero slot becomes 1, so
            // unmapped axes keep unit scale: "x--" with (50,7,9) gives (0.5,1,1). An all-zero
            // result is returned unchanged.
            if (isScale && output.LengthSquared() != 0)
            {
                output *= SCALE_MULTIPLIER;
                if (output.X == 0) output.X = 1;
                if (output.Y == 0) output.Y = 1;
                if (output.Z == 0) output.Z = 1;
            }
            return output;
        }
    }
}
