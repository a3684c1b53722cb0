/*
 * Holds one parsed LPR command: a code byte and its operands. ToString prints the code as a
 * number, because Code is a byte.
 */
using System.Collections.Generic;

namespace JobListener
{
    public class LprCommand
    {
        public byte Code { get; set; }
        public List<string> Operands { get; }

        public LprCommand()
        {
            Operands = new List<string>();
        }

        public override string ToString()
        {
            return $"{Code} [{string.Join(",", Operands)}]";
        }
    }
}
