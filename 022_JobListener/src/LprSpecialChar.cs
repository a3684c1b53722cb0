/*
 * Byte values used by the LPR parser. Several names share a value, each naming a different role:
 * 0x00 stands for end of file, empty file and positive acknowledgement, and 0x02 for two receive
 * commands.
 */
namespace JobListener
{
    public class LprSpecialChar
    {
        public const byte LF = 0x0A;
        public const byte Space = 0x20;
        public const byte Tab = 0x09;

        //Parser specific
        public const byte EndOfFile = 0x00;
        public const byte EmptyFileMarker = 0x00;
        public const byte OkAcknowledge = 0x00;
        public const byte BadAcknowledge = 0x01;

        //Command codes
        public const byte ReceiveJobCommand = 0x02;
        public const byte ReceiveControlFileCommand = 0x02;
        public const byte ReceiveDataFileCommand = 0x03;

    }
}
